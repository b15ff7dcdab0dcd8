/*
 * Holds the admin window's view-model state: the service instances, the observable collections the
 * views bind to, the selection and editor properties, and the backing fields for the add, edit and
 * settings forms. Almost every setter stores its value, raises PropertyChanged through OnChanged
 * and then asks the related commands to re-check CanExecute, so buttons enable or disable as the
 * selection changes. Choosing a security profile copies its values into flat editor properties and
 * four SecKillEntry lists through LoadProfileIntoEditor. The collections are created once and
 * never replaced, so any reload has to clear and refill them in place for bindings to notice.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Rennetor.Server.Data;
using Rennetor.Server.Services;
using Rennetor.Server;
using Rennetor.Shared.Models;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Rennetor.Server.ViewModels;

/// <summary>管理画面の全てのロジックを担う大型ViewModel。</summary>
public partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Readonly service references can only be assigned in a constructor or an initializer, so each
    /// keeps one instance for the view-model's lifetime.
    /// </summary>
    private readonly DatabaseService _db;
    private readonly SessionService _sessionService;
    private readonly TcpServerService _tcpServer;
    private readonly UdpDiscoveryService _udp;
    private readonly BookingReminderService _bookingReminder;
    private readonly TrafficTrackerService _trafficTracker;
    private readonly AutoShutdownService _autoShutdown;
    private readonly BackupService _backupService;
    private readonly LicenseService _license;
    private readonly LicenseExpiryNotifier _licenseExpiry;
    /// <summary>
    /// Exposes the license and database service instances themselves, so bindings and callers reach
    /// the same objects the view-model uses.
    /// </summary>
    public LicenseService License => _license;
    public DatabaseService Database => _db;

    /// <summary>
    /// Backing fields for server status; port and the two counters start at zero until assigned.
    /// </summary>
    private string _statusText;
    private bool _isRunning;
    private int _port;
    private int _connectedClients;
    private int _activeSessions;

    /// <summary>
    /// Assigns the LogService.Entries collection object itself rather than a copy, so anything
    /// added there shows up in this bound list at once.
    /// </summary>
    public ObservableCollection<string> LogEntries { get; } = LogService.Entries;
    /// <summary>
    /// Get-only collections keep one instance each, so a view bound to them stays attached;
    /// refreshing must mutate the collection rather than assign a new one.
    /// </summary>
    public ObservableCollection<Computer> Computers { get; } = new();
    public ObservableCollection<Rate> Rates { get; } = new();
    public ObservableCollection<DeviceTypeDefinition> DeviceTypeDefinitions { get; } = new();
    public ObservableCollection<SecurityProfile> SecurityProfiles { get; } = new();

    // ---------- Personal Program Lockdown ----------
    public ObservableCollection<PersonalFileConfig> PersonalFiles { get; } = new();
    /// <summary>The types offered in the Personal Files grid's Type column.</summary>
    public static readonly PersonalFileType[] PersonalFileTypeOptions = System.Enum.GetValues<PersonalFileType>();

    private PersonalFileConfig? _selectedPersonalFile;
    /// <summary>
    /// The null-conditional calls let this setter run before the edit and delete commands exist,
    /// and re-check both commands whenever the selected row changes.
    /// </summary>
    public PersonalFileConfig? SelectedPersonalFile { get => _selectedPersonalFile; set { _selectedPersonalFile = value; OnChanged(nameof(SelectedPersonalFile)); EditPersonalFileCommand?.RaiseCanExecuteChanged(); DeletePersonalFileCommand?.RaiseCanExecuteChanged(); } }

    private string _pufDirectoryInput = "";
    /// <summary>
    /// Raw text for a directory path typed by the user; the setter stores it as entered, with no
    /// trimming or check.
    /// </summary>
    public string PufDirectoryInput { get => _pufDirectoryInput; set { _pufDirectoryInput = value; OnChanged(nameof(PufDirectoryInput)); } }

    private SecurityProfile? _selectedSecProfile;
    public SecurityProfile? SelectedSecurityProfile
    {
        get => _selectedSecProfile;
        set
        {
            // The order matters: the field is set before LoadProfileIntoEditor and the command
            // checks run, so both see the new selection.
            _selectedSecProfile = value; OnChanged(nameof(SelectedSecurityProfile));
            // HasSelectedSecurityProfile has no field of its own, so this setter has to announce
            // it or views bound to it would not update.
            OnChanged(nameof(HasSelectedSecurityProfile));
            // Passing null returns early, so clearing the selection leaves the editor showing the
            // last profile's values.
            LoadProfileIntoEditor(value);
            SaveSecurityProfileCommand?.RaiseCanExecuteChanged();
            DeleteSecurityProfileCommand?.RaiseCanExecuteChanged();
        }
    }
    /// <summary>
    /// True only while a profile is selected; it is recomputed on every read.
    /// </summary>
    public bool HasSelectedSecurityProfile => _selectedSecProfile != null;

    // New profile name field
    private string _newSecProfileName = "";
    /// <summary>
    /// Input for the name of a profile to be created, kept apart from EditSpName, which edits the
    /// selected profile.
    /// </summary>
    public string NewSecurityProfileName { get => _newSecProfileName; set { _newSecProfileName = value; OnChanged(nameof(NewSecurityProfileName)); } }

    // Edit fields (bound to the selected profile's editor)
    private string _editSpName = "";
    /// <summary>
    /// Set from the selected profile's Name; changing it here does not rename the profile object by
    /// itself.
    /// </summary>
    public string EditSpName { get => _editSpName; set { _editSpName = value; OnChanged(nameof(EditSpName)); } }

    // CAD settings
    private bool _spCAD_TaskMgr, _spCAD_ChgPwd, _spCAD_Lock, _spCAD_WinKeys, _spCAD_NoLogoff, _spCAD_FUS, _spCAD_NetworkUI, _spCAD_Accessibility;
    /// <summary>
    /// Each of these setters raises PropertyChanged even when the new value equals the old one.
    /// </summary>
    public bool SpCAD_DisableTaskManager { get => _spCAD_TaskMgr; set { _spCAD_TaskMgr = value; OnChanged(nameof(SpCAD_DisableTaskManager)); } }
    public bool SpCAD_DisableChangePassword { get => _spCAD_ChgPwd; set { _spCAD_ChgPwd = value; OnChanged(nameof(SpCAD_DisableChangePassword)); } }
    public bool SpCAD_DisableLock { get => _spCAD_Lock; set { _spCAD_Lock = value; OnChanged(nameof(SpCAD_DisableLock)); } }
    public bool SpCAD_NoWinKeys { get => _spCAD_WinKeys; set { _spCAD_WinKeys = value; OnChanged(nameof(SpCAD_NoWinKeys)); } }
    public bool SpCAD_NoLogoff { get => _spCAD_NoLogoff; set { _spCAD_NoLogoff = value; OnChanged(nameof(SpCAD_NoLogoff)); } }
    public bool SpCAD_HideFastUserSwitch { get => _spCAD_FUS; set { _spCAD_FUS = value; OnChanged(nameof(SpCAD_HideFastUserSwitch)); } }
    public bool SpCAD_HideNetworkUI { get => _spCAD_NetworkUI; set { _spCAD_NetworkUI = value; OnChanged(nameof(SpCAD_HideNetworkUI)); } }
    public bool SpCAD_BlockAccessibility { get => _spCAD_Accessibility; set { _spCAD_Accessibility = value; OnChanged(nameof(SpCAD_BlockAccessibility)); } }

    /// <summary>
    /// Four more boolean editor flags, filled by LoadProfileIntoEditor from the matching profile
    /// properties.
    /// </summary>
    private bool _spDisableAutorun, _spDisableRunDialog, _spBlockFileDialogs, _spClearCookiesOnLogout;
    public bool SpDisableAutorun { get => _spDisableAutorun; set { _spDisableAutorun = value; OnChanged(nameof(SpDisableAutorun)); } }
    public bool SpDisableRunDialog { get => _spDisableRunDialog; set { _spDisableRunDialog = value; OnChanged(nameof(SpDisableRunDialog)); } }
    public bool SpBlockFileDialogs { get => _spBlockFileDialogs; set { _spBlockFileDialogs = value; OnChanged(nameof(SpBlockFileDialogs)); } }
    public bool SpClearCookiesOnLogout { get => _spClearCookiesOnLogout; set { _spClearCookiesOnLogout = value; OnChanged(nameof(SpClearCookiesOnLogout)); } }

    // Built-in kill switches
    public ObservableCollection<SecKillEntry> SpBuiltInKills { get; } = new();

    // Custom kill processes
    public ObservableCollection<SecKillEntry> SpCustomKills { get; } = new();
    /// <summary>
    /// Text box input for a process name to add to SpCustomKills.
    /// </summary>
    private string _newCustomKillName = "";
    public string NewCustomKillName { get => _newCustomKillName; set { _newCustomKillName = value; OnChanged(nameof(NewCustomKillName)); } }
    private SecKillEntry? _selectedCustomKill;
    /// <summary>
    /// Re-checks RemoveCustomKillCommand so removal is offered only for the current selection.
    /// </summary>
    public SecKillEntry? SelectedCustomKill { get => _selectedCustomKill; set { _selectedCustomKill = value; OnChanged(nameof(SelectedCustomKill)); RemoveCustomKillCommand?.RaiseCanExecuteChanged(); } }

    // Website blocklist
    public ObservableCollection<SecKillEntry> SpWebsiteBlockList { get; } = new();
    private string _newWebsiteBlock = "";
    /// <summary>
    /// Text box input for a site entry to add to SpWebsiteBlockList.
    /// </summary>
    public string NewWebsiteBlock { get => _newWebsiteBlock; set { _newWebsiteBlock = value; OnChanged(nameof(NewWebsiteBlock)); } }
    private SecKillEntry? _selectedWebsiteBlock;
    /// <summary>
    /// Re-checks RemoveWebsiteBlockCommand whenever the selected blocklist entry changes.
    /// </summary>
    public SecKillEntry? SelectedWebsiteBlock { get => _selectedWebsiteBlock; set { _selectedWebsiteBlock = value; OnChanged(nameof(SelectedWebsiteBlock)); RemoveWebsiteBlockCommand?.RaiseCanExecuteChanged(); } }

    // Allowed apps after logout
    public ObservableCollection<SecKillEntry> SpLogoutAllowedApps { get; } = new();
    private string _newLogoutAllowedApp = "";
    /// <summary>
    /// Text box input for an app entry to add to SpLogoutAllowedApps.
    /// </summary>
    public string NewLogoutAllowedApp { get => _newLogoutAllowedApp; set { _newLogoutAllowedApp = value; OnChanged(nameof(NewLogoutAllowedApp)); } }
    private SecKillEntry? _selectedLogoutAllowedApp;
    /// <summary>
    /// Re-checks RemoveLogoutAllowedAppCommand whenever the selected allowed-app entry changes.
    /// </summary>
    public SecKillEntry? SelectedLogoutAllowedApp { get => _selectedLogoutAllowedApp; set { _selectedLogoutAllowedApp = value; OnChanged(nameof(SelectedLogoutAllowedApp)); RemoveLogoutAllowedAppCommand?.RaiseCanExecuteChanged(); } }

    /// <summary>Profile list that includes a None placeholder at the start.</summary>
    public List<SecurityProfile?> SecurityProfilesWithNone =>
        new List<SecurityProfile?>(new[] { default(SecurityProfile?) }.Concat(SecurityProfiles.Cast<SecurityProfile?>())).ToList();

    // Load the selected profile into all editor fields
    private void LoadProfileIntoEditor(SecurityProfile? profile)
    {
        // With no profile there is nothing to copy, and the editor fields and lists are left as
        // they were.
        if (profile == null) return;
        // Scalar settings are copied one by one, and each assignment goes through a property
        // setter, so every editor control gets its own change notification.
        EditSpName = profile.Name;
        SpCAD_DisableTaskManager = profile.CAD_DisableTaskManager;
        SpCAD_DisableChangePassword = profile.CAD_DisableChangePassword;
        SpCAD_DisableLock = profile.CAD_DisableLock;
        SpCAD_NoWinKeys = profile.CAD_NoWinKeys;
        SpCAD_NoLogoff = profile.CAD_NoLogoff;
        SpCAD_HideFastUserSwitch = profile.CAD_HideFastUserSwitch;
        SpCAD_HideNetworkUI = profile.CAD_HideNetworkUI;
        SpCAD_BlockAccessibility = profile.CAD_BlockAccessibility;
        SpDisableAutorun = profile.DisableAutorun;
        SpDisableRunDialog = profile.DisableRunDialog;
        SpBlockFileDialogs = profile.BlockFileDialogs;
        SpClearCookiesOnLogout = profile.ClearCookiesOnLogout;

        // Each list is cleared before refilling, so entries from the previously selected profile
        // never mix with the new one.
        SpBuiltInKills.Clear();
        // Each key/value pair becomes a new SecKillEntry; for example a pair (name, false) appears
        // as an unticked entry. Toggling these entries does not write back to profile.BuiltInKills
        // through this code.
        foreach (var kv in profile.BuiltInKills)
            SpBuiltInKills.Add(new SecKillEntry { Name = kv.Key, IsEnabled = kv.Value });

        SpCustomKills.Clear();
        // Custom kills carry names only, so each entry's IsEnabled keeps whatever default
        // SecKillEntry gives it.
        foreach (var k in profile.CustomKills)
            SpCustomKills.Add(new SecKillEntry { Name = k });

        SpWebsiteBlockList.Clear();
        // Blocklist entries reuse the SecKillEntry type, with the stored string placed in Name.
        foreach (var d in profile.WebsiteBlockList)
            SpWebsiteBlockList.Add(new SecKillEntry { Name = d });

        SpLogoutAllowedApps.Clear();
        // Allowed-app names are wrapped the same way, and only Name is set.
        foreach (var a in profile.LogoutAllowedApps)
            SpLogoutAllowedApps.Add(new SecKillEntry { Name = a });
    }
    /// <summary>
    /// Product catalog bound to the product views.
    /// </summary>
    public ObservableCollection<Product> Products { get; } = new();

    public ObservableCollection<Employee> Employees { get; } = new();
    public ObservableCollection<EmployeeGroup> EmployeeGroups { get; } = new();
    public ObservableCollection<UserGroup> UserGroups { get; } = new();
    public ObservableCollection<ClientApp> Apps { get; } = new();
    public ObservableCollection<AppCategory> AppCategories { get; } = new();
    /// <summary>
    /// Hierarchical view of app categories, held apart from the flat AppCategories list.
    /// </summary>
    public ObservableCollection<AppCategoryNode> AppCategoryTree { get; } = new();
    /// <summary>
    /// Each selection list backs a multi-select picker whose summary text lives in the matching
    /// Display property below.
    /// </summary>
    public ObservableCollection<CategorySelectionItem> EditAppCategorySelections { get; } = new();
    public ObservableCollection<DeviceTypeSelectionItem> EditUgDeviceTypeSelections { get; } = new();
    public ObservableCollection<DeviceTypeSelectionItem> EditOpDeviceTypeSelections { get; } = new();
    public ObservableCollection<UserGroupSelectionItem> MsUserGroupSelections { get; } = new();
    public ObservableCollection<ComputerSelectionItem> AdminDeviceComputerSelections { get; } = new();
    /// <summary>
    /// These display properties use backing fields declared further down; field order within a
    /// class does not matter in C#.
    /// </summary>
    public string? EditAppCategoryDisplay { get => _editAppCatDisplay; set { _editAppCatDisplay = value; OnChanged(nameof(EditAppCategoryDisplay)); } }
    public string? EditUgDeviceTypeDisplay { get => _editUgDeviceTypeDisplay; set { _editUgDeviceTypeDisplay = value; OnChanged(nameof(EditUgDeviceTypeDisplay)); } }
    public string? EditOpDeviceTypeDisplay { get => _editOpDeviceTypeDisplay; set { _editOpDeviceTypeDisplay = value; OnChanged(nameof(EditOpDeviceTypeDisplay)); } }
    public string? MsUserGroupDisplay { get => _msUserGroupDisplay; set { _msUserGroupDisplay = value; OnChanged(nameof(MsUserGroupDisplay)); } }
    public string? AdminDeviceComputerDisplay { get => _adminDeviceComputerDisplay; set { _adminDeviceComputerDisplay = value; OnChanged(nameof(AdminDeviceComputerDisplay)); } }
    public ObservableCollection<ProductGroup> ProductGroups { get; } = new();
    public ObservableCollection<ProductCategoryNode> ProductCategoryTree { get; } = new();
    /// <summary>
    /// Builds a new sequence on every read by putting _noParentGroup in front of ProductGroups;
    /// Concat is lazy, so it reflects ProductGroups at enumeration time, and no change notification
    /// for it is raised here.
    /// </summary>
    public System.Collections.Generic.IEnumerable<ProductGroup> ProductGroupsWithNone => new[] { _noParentGroup }.Concat(ProductGroups);
    /// <summary>
    /// Same pattern with _uncategorizedGroup first, giving product editors a first choice that is
    /// not one of the real groups.
    /// </summary>
    public System.Collections.Generic.IEnumerable<ProductGroup> ProductGroupsForProduct => new[] { _uncategorizedGroup }.Concat(ProductGroups);

    public ObservableCollection<Booking> Bookings { get; } = new();
    public ObservableCollection<PaymentMethod> PaymentMethods { get; } = new();
    public ObservableCollection<OfferPackage> OfferPackages { get; } = new();
    public ObservableCollection<NewsItem> NewsItems { get; } = new();
    public ObservableCollection<BackupFileInfo> Backups { get; } = new();
    public ObservableCollection<AdminDevice> AdminDevices { get; } = new();
    /// <summary>
    /// Points at the shared DeviceTypeValues.All list and is assigned once at construction.
    /// </summary>
    public IReadOnlyList<DeviceType> DeviceTypes { get; } = DeviceTypeValues.All;

    /// <summary>
    /// Permission rows split into server, admin and client lists.
    /// </summary>
    public ObservableCollection<PermissionItem> ServerPermItems { get; } = new();
    public ObservableCollection<PermissionItem> AdminPermItems { get; } = new();
    public ObservableCollection<PermissionItem> ClientPermItems { get; } = new();

    // Selected items
    private Computer? _selectedDevice;
    /// <summary>
    /// Current selections in the respective lists; each starts as null.
    /// </summary>
    private Product? _selectedProduct;
    private Employee? _selectedEmployee;
    private UserGroup? _selectedGroup;
    private ClientApp? _selectedApp;
    private AppCategory? _selectedParentCategory;
    /// <summary>
    /// Input fields for creating a category: its name and whether it is a sidebar category.
    /// </summary>
    private string _newCatName = "";
    private bool _newCatIsSidebar;
    /// <summary>
    /// Category being edited; null means no category is being edited.
    /// </summary>
    private AppCategory? _editingAppCategory;
    private string? _editAppCatDisplay;
    private string? _editUgDeviceTypeDisplay;
    private string? _editOpDeviceTypeDisplay;
    private string? _msUserGroupDisplay;
    private string? _adminDeviceComputerDisplay;
    /// <summary>
    /// Employee group whose permissions are being shown.
    /// </summary>
    private EmployeeGroup? _selectedPermGroup;
    private string _newGroupName = "";
    /// <summary>
    /// New device type fields; player counts are held as text with defaults "1" and "8", so
    /// converting them to numbers happens elsewhere.
    /// </summary>
    private string _newDtName = ""; private bool _newDtHasClient = true;
    private string _newDtMinPlayers = "1"; private string _newDtMaxPlayers = "8";
    private string _newDtResolution = ""; private string _newDtRefreshRate = "";
    /// <summary>
    /// Selected pricing profile and daily cap rule, each null when none is selected.
    /// </summary>
    private PricingProfile? _selectedPricingProfile;
    private DailyCapRule? _selectedDailyCap;

    // Pricing profile editor fields
    private int? _editPpId;

    // Daily cap editor fields
    private int? _editCapId; private string _editCapName; private decimal _editCapAmount;

    // Calculator fields
    private int _calcPlayers; private decimal _calcBalance;
    /// <summary>
    /// The calculator's base time is held as a string beside the DateTime date.
    /// </summary>
    private DateTime _calcBaseDate; private string _calcBaseTime;
    /// <summary>
    /// Offer package picked for the calculator, null when none is chosen.
    /// </summary>
    private OfferPackage? _selectedCalcOffer;

    // Edit fields for the selected app
    private string _appName = ""; private string _appExe = ""; private string _appAltExe = ""; private string _appParams = "";
    /// <summary>
    /// Sort order is held as text with default "0" so the form can bind a text box directly.
    /// </summary>
    private string _appDesc = ""; private string _appImg = ""; private string _appWd = ""; private string _appLaunchUri = ""; private string _appProcessName = ""; private string _appSortOrder = "0";
    /// <summary>
    /// App flags; only _appEnabled starts true, and the others start false.
    /// </summary>
    private bool _appEnabled = true; private bool _appAllowLeaderboard; private bool _appDisableSecurity; private bool _appAllowExclusiveFullscreen; private bool _appSuspendShellOnLaunch; private bool _appUseExeDir;
    private SecurityProfile? _appSecurityProfileObj;
    /// <summary>
    /// Index into a category list rather than a category object.
    /// </summary>
    private int _appCatIdx;
    private AppType _newAppType;

    /// <summary>
    /// Computed from _selectedApp on each read, so changing the selected app has to raise it
    /// explicitly.
    /// </summary>
    public bool HasSelectedApp => _selectedApp != null;

    // Authentication
    private bool _isAuthenticated;
    /// <summary>
    /// Login form input and error text, all starting empty.
    /// </summary>
    private string _authUser = "";
    private string _authPass = "";
    private string _authError = "";
    /// <summary>
    /// The employee who is signed in, null when nobody is.
    /// </summary>
    private Employee? _currentEmployee;

    // Settings
    private string _secretKey = ""; private bool _allowEmpFreeLogin; private int _autoShutdownMinutes;
    /// <summary>
    /// Language defaults for server, admin and client are all "en".
    /// </summary>
    private string _languageServer = "en", _languageAdmin = "en", _languageClient = "en";
    private string _currency = "USD", _calendarSystem = "Christian";
    /// <summary>
    /// Default port 18671 and an admin timeout of 120 minutes.
    /// </summary>
    private int _portSetting = 18671; private int _adminTimeoutMinutes = 120;
    /// <summary>
    /// Screen-off delay defaults to 0 minutes.
    /// </summary>
    private int _autoScreenOffMinutes = 0;
    private bool _clientBookingReminder = false;
    private bool _allowBalanceTransfer = true;
    /// <summary>
    /// Backups default to every 30 of the unit named in _backupIntervalUnit ("Minutes"), with 90
    /// days of retention.
    /// </summary>
    private int _backupIntervalValue = 30;
    private string _backupIntervalUnit = "Minutes";
    private int _backupRetentionDays = 90;
    private string _autoLoginUsername = ""; private string _autoLoginPassword = "";
    /// <summary>
    /// Game id 0 is the starting value for the default leaderboard game.
    /// </summary>
    private int _defaultLeaderboardGameId = 0;
    /// <summary>
    /// Client display toggles; all start true except the accent color picker.
    /// </summary>
    private bool _clientShowTransactions = true;
    private bool _clientShowMilestones = true;
    private bool _clientShowHardwareInfo = true;
    private bool _clientShowProductOrdering = true;
    private bool _clientShowAccentColorPicker = false;
    /// <summary>
    /// Hidden tray icons are kept in one string, empty by default.
    /// </summary>
    private string _hiddenTrayIcons = "";
    /// <summary>
    /// Rules settings start off, with empty rules text.
    /// </summary>
    private bool _requireRulesAcceptance = false;
    private string _clientRulesText = "";
    private string _centerName = "";
    private bool _clientShowRulesButton = false;
    /// <summary>
    /// Tracks whether the rules editor panel is open.
    /// </summary>
    private bool _rulesEditorOpen = false;
    private bool _allowReplyToMessages = false;
    //税金設定
    private bool _taxEnabled = false;
    /// <summary>
    /// Session and product taxes default to a rate of 10 in Excluded mode, while _taxEnabled starts
    /// false.
    /// </summary>
    private decimal _sessionTaxRate = 10m;
    private Rennetor.Shared.Models.TaxMode _sessionTaxMode = Rennetor.Shared.Models.TaxMode.Excluded;
    private decimal _productTaxRate = 10m;
    private Rennetor.Shared.Models.TaxMode _productTaxMode = Rennetor.Shared.Models.TaxMode.Excluded;

    // テーマ外観設定
    private Rennetor.Shared.Models.BackgroundStyle _themeBackground = Rennetor.Shared.Models.BackgroundStyle.Aurora;
    /// <summary>
    /// Theme defaults: Aurora for the main background and Mesh for the session background.
    /// </summary>
    private Rennetor.Shared.Models.BackgroundStyle _themeSessionBackground = Rennetor.Shared.Models.BackgroundStyle.Mesh;
    private string _themeAccentColor = "";
    private string _themeAccentColor2 = "";
    /// <summary>
    /// Glow strength defaults to 45, with pulsing on.
    /// </summary>
    private int _themeGlow = 45;
    private bool _themePulseGlow = true;
    /// <summary>
    /// Animation speed is a double multiplier with default 1.0.
    /// </summary>
    private double _themeSpeed = 1.0;
    private bool _themeScanlines = false;
    private Rennetor.Shared.Models.ButtonFx _themeButtonFx = Rennetor.Shared.Models.ButtonFx.Sweep;
    private Rennetor.Shared.Models.TileFx _themeTileFx = Rennetor.Shared.Models.TileFx.Glow;
    private string _themeImagePath = "";
    /// <summary>
    /// Checksum held beside the background image path.
    /// </summary>
    private string _themeImageChecksum = "";
    private string _themeVideoPath = "";
    /// <summary>
    /// Video dim level defaults to 50.
    /// </summary>
    private int _themeVideoDim = 50;
    /// <summary>
    /// Allowed accent colors are held in one string, empty by default.
    /// </summary>
    private string _themeAllowedAccentColors = "";

    // Add product fields
    private int _newNum = 0; private string? _newName; private int _newTypeIdx;
    /// <summary>
    /// Product form fields are text with default "0", so converting them to numbers happens
    /// elsewhere.
    /// </summary>
    private string _pName = ""; private string _pPrice = "0"; private string _pCostPrice = "0"; private string _pStock = "0"; private bool _pTrackStock; private bool _pActive = true;
    /// <summary>
    /// Group chosen for a new product, null until picked.
    /// </summary>
    private ProductGroup? _newProductGroup;
    private string _pgName = "";
    /// <summary>
    /// Product group being edited and its chosen parent, each null when unset.
    /// </summary>
    private ProductGroup? _editingProductGroup;
    private ProductGroup? _selectedParentProductGroup;
    /// <summary>
    /// Payment method currently selected in its list.
    /// </summary>
    private PaymentMethod? _selectedPaymentMethod;

    // Add employee fields
    private string _empUser = ""; private string _empPass = ""; private string _empName = ""; private string _empPhone = "";
    /// <summary>
    /// Void limits are held as text with default "0".
    /// </summary>
    private string _empMaxVoidSession = "0"; private string _empMaxVoidProduct = "0";
    /// <summary>
    /// New employees default to admin, server and client access without full access.
    /// </summary>
    private bool _empAdmin = true; private bool _empServer = true; private bool _empClient = true; private bool _empFull = false;
    private bool _empGroups = false, _empFreeLogin = false;

    // Add offer fields
    private string _opName = ""; private string _opDesc = ""; private string _opPrice = "0"; private string _opAmount = "0"; private string _opPercent = "100";
    /// <summary>
    /// New offers default to Discount type with no recurrence.
    /// </summary>
    private OfferType _opType = OfferType.Discount; private RecurringInterval _opRecurring = RecurringInterval.None;
    private bool _opActive = true; private bool _opAllowPayLater = true;
    private bool _opAppliesToSessions = true, _opAppliesToProducts = false, _opStackable = false, _opBirthday;
    private bool _opCbBonusAppliesToSessions = true, _opCbBonusAppliesToProducts = false;
    private bool _opDynStart, _opDynEnd;
    /// <summary>
    /// Priority and limit fields are text; max days defaults to "1", and the others to "0".
    /// </summary>
    private string _opPriority = "0", _opMaxSold = "0", _opMaxDays = "1", _opMaxCover = "0";
    /// <summary>
    /// The availability window defaults to the whole day, "00:00" to "23:59", held as strings.
    /// </summary>
    private string _opAvailFrom = "00:00", _opAvailTo = "23:59", _opDeviceTypeRestriction = "";
    private OfferPackage? _selectedOfferPackage;

    // News fields
    private string _newTitle = ""; private string _newBody = ""; private bool _newIsActive = true; private string _newExpiresAt = "";
    /// <summary>
    /// News item currently selected in the list.
    /// </summary>
    private NewsItem? _selectedNewsItem;

    // Admin device and backup fields
    private AdminDevice? _selectedAdminDevice;
    /// <summary>
    /// Label and allowed-computers text for the admin device being edited.
    /// </summary>
    private string _adminDeviceLabel = "";
    private string _adminDeviceAllowedComputers = "";
    /// <summary>
    /// Backup file currently selected in the backup list.
    /// </summary>
    private BackupFileInfo? _selectedBackup;

    // Milestone rewards fields
    private MilestoneConfig? _selectedMilestone;
    /// <summary>
    /// Milestone name, description and threshold are nullable strings; the threshold is text until
    /// converted.
    /// </summary>
    private string? _msName, _msDesc, _msThreshold;
    private OfferPackage? _msRewardPackage;
    private MilestoneMetric _msMetric = MilestoneMetric.TotalSpending;
    /// <summary>
    /// New milestones default to TotalSpending, active and not repeatable.
    /// </summary>
    private bool _msActive = true, _msRepeatable;

    // UserGroup CRUD
    private string? _ugName, _ugSesDisc, _ugProdDisc, _ugMaxSessions, _ugMaxActiveOffers;
    /// <summary>
    /// User group flags for milestone exclusion and hiding the logout button.
    /// </summary>
    private bool _ugExcludeFromMilestones, _ugHideLogoutButton;

    // Batch edit fields
    private UserGroup? _batchFrom;
    /// <summary>
    /// Target group for the batch edit, paired with _batchFrom.
    /// </summary>
    private UserGroup? _batchTo;

    // DB Cleanup fields
    private string _cleanupDays = "90";
    /// <summary>
    /// Cleanup age defaults to "90" as text, with every cleanup category unticked.
    /// </summary>
    private bool _cleanupActLogs, _cleanupTraffic, _cleanupSessions, _cleanupRemoteLogs, _cleanupMemberOffers, _cleanupStockReports;
    /// <summary>
    /// Result text shown after a cleanup.
    /// </summary>
    private string _cleanupStatus = "";
    /// <summary>
    /// Payment method form: name, type index and bank account text.
    /// </summary>
    private string _pmName = ""; private int _pmTypeIndex; private string _pmBankAccount = "";
    /// <summary>
    /// New payment methods default to active and open to everyone, not full-access only.
    /// </summary>
    private bool _pmIsActive = true; private bool _pmFullAccessOnly = false;
}
