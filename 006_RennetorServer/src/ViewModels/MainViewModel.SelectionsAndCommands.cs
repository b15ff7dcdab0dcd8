/*
 * Holds the selection state, form fields and command objects that the main view binds to for
 * permissions, apps, app categories, cleanup and payment methods. Each setter stores its value in
 * a backing field and raises change notifications through OnChanged, including for computed
 * properties that depend on it, so bound controls re-read them. Selecting an app copies its values
 * into the edit form through SyncAppFormFromSelection, and clearing the selection resets that form
 * to defaults for a new entry. Most commands are get-only properties, so they can only be assigned
 * in a constructor; RunCleanupCommand and ToggleRulesEditorCommand start as null! and are assigned
 * through private setters.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using Rennetor.Shared.Models;
using Rennetor.Server.Services;

namespace Rennetor.Server.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged
{
    // ── Permissions editor guard properties ─────────────────────────────

    public string PermEditorBlockReason
    {
        get
        {
            // An empty string means nothing blocks editing, including when no employee is
            // selected. The self-edit check comes before the level check, so an employee who
            // selects themselves gets the specific message even if CanEditSelectedEmployee is also
            // false. If _currentEmployee is null, the null-conditional comparison is false and
            // only the level check applies.
            if (_selectedEmployee is null) return "";
            if (_currentEmployee?.Id == _selectedEmployee.Id) return "You cannot edit your own permissions.";
            if (!CanEditSelectedEmployee) return "You cannot edit an employee with equal or higher permission level.";
            return "";
        }
    }

    // Table selections
    public UserGroup? SelectedGroup
    {
        get => _selectedGroup;
        // The device-type selections depend on the chosen group, so they are rebuilt after every
        // assignment, including to null.
        set { _selectedGroup = value; OnChanged(); RefreshUgDeviceTypeSelections(); }
    }

    public ClientApp? SelectedApp
    {
        get => _selectedApp;
        set
        {
            _selectedApp = value;
            // HasSelectedApp and AppFormHeader are computed from _selectedApp, so they are
            // notified by name here; without this the header would keep showing the previous app.
            OnChanged();
            OnChanged(nameof(HasSelectedApp));
            OnChanged(nameof(AppFormHeader));
            RefreshEditAppCategorySelections();
            SyncAppFormFromSelection(value);
            // The null-conditional skips this while the command is still unassigned; otherwise it
            // makes the command re-query whether cancelling is allowed for the new selection.
            CancelAppEditCommand?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// For example, selecting an app named "Chess" shows "Editing: Chess", and clearing the
    /// selection switches the form back to adding.
    /// </summary>
    public string AppFormHeader => _selectedApp != null
        ? $"Editing: {_selectedApp.Name}"
        : "Add New App/Game";

    private void SyncAppFormFromSelection(ClientApp? app)
    {
        // A null app resets the form for a new entry. The chained assignment sets all nine text
        // fields to "", and the flags go to their new-app defaults: enabled with leaderboard
        // allowed, everything else off, type App, sort order "0".
        if (app == null)
        {
            AppName = AppExePath = AppAltExePaths = AppParams = AppDesc = AppImagePath =
                AppWorkingDir = AppLaunchUri = AppProcessName = "";
            AppEnabled = true;
            AppAllowLeaderboard = true;
            AppDisableSecurity = false;
            AppAllowExclusiveFullscreen = false;
            AppSuspendShellOnLaunch = false;
            AppSecurityProfileObj = null;
            AppUseExeDir = false;
            NewAppType  = AppType.App;
            AppSortOrder = "0";
            return;
        }
        // AppUseExeDir is reset on both paths, so it never carries over from a previously selected
        // app.
        AppUseExeDir    = false;
        AppName         = app.Name;
        AppExePath      = app.ExePath;
        AppAltExePaths  = app.AltExePaths;
        AppWorkingDir   = app.WorkingDir;
        AppParams       = app.LaunchParams;
        AppDesc         = app.Description;
        AppImagePath    = app.ImagePath;
        AppLaunchUri    = app.LaunchUri;
        AppProcessName  = app.ProcessName;
        AppEnabled                 = app.IsEnabled;
        AppAllowLeaderboard        = app.AllowLeaderboard;
        AppDisableSecurity         = app.DisableSecurity;
        NewAppType                 = app.Type;
        AppAllowExclusiveFullscreen = app.AllowExclusiveFullscreen;
        AppSuspendShellOnLaunch    = app.SuspendShellOnLaunch;
        // The profile is matched by id; p?.Id tolerates null entries in the list. If no entry
        // matches, FirstOrDefault yields null and no profile object is selected.
        AppSecurityProfileObj      = SecurityProfilesWithNone.FirstOrDefault(p => p?.Id == app.SecurityProfileId);
        // The sort order is held as text for the form, so an app with SortOrder 5 shows "5".
        AppSortOrder    = app.SortOrder.ToString();
    }

    /// <summary>
    /// This plain auto-property and SelectedCategory raise no change notification, so assigning
    /// them from code does not update bound controls.
    /// </summary>
    public Booking? SelectedBooking { get; set; }

    public AppCategory? SelectedCategory { get; set; }

    public AppCategory? SelectedParentCategory
    {
        get => _selectedParentCategory;
        set { _selectedParentCategory = value; OnChanged(); }
    }

    public string NewCategoryName
    {
        get => _newCatName;
        set { _newCatName = value; OnChanged(); }
    }

    public bool NewCategoryIsSidebar
    {
        get => _newCatIsSidebar;
        set { _newCatIsSidebar = value; OnChanged(); }
    }

    /// <summary>
    /// This is recomputed on every read and has no notification of its own, so bindings only see
    /// changes when something re-reads it.
    /// </summary>
    public bool HasSidebarCategory => AppCategories.Any(c => c.IsSidebar);

    public AppCategory? EditingAppCategory
    {
        get => _editingAppCategory;
        set
        {
            _editingAppCategory = value;
            OnChanged();
            OnChanged(nameof(IsEditingAppCategory));
            // The update command depends on whether a category is being edited, so its
            // availability is re-queried on every change, including clearing to null.
            UpdateAppCategoryCommand?.RaiseCanExecuteChanged();
        }
    }

    public bool IsEditingAppCategory => _editingAppCategory is not null;

    public ObservableCollection<AppCategory> ParentCategoryOptions { get; } = new();

    /// <summary>
    /// Clearing first keeps repeated calls from piling up duplicates. NoParentCategory always comes
    /// first, then the non-sidebar categories in AppCategories order. Sidebar categories are never
    /// offered as parents.
    /// </summary>
    private void RefreshParentCategoryOptions()
    {
        ParentCategoryOptions.Clear();
        ParentCategoryOptions.Add(NoParentCategory);
        foreach (var cat in AppCategories.Where(c => !c.IsSidebar))
            ParentCategoryOptions.Add(cat);
    }

    // ── Cleanup & Maintenance ───────────────────────────────────────────

    public string CleanupDays { get => _cleanupDays; set { _cleanupDays = value; OnChanged(); } }

    /// <summary>
    /// The cleanup flags choose which kinds of data a cleanup run covers; CleanupDays is kept as
    /// text as typed in the form.
    /// </summary>
    public bool CleanupActivityLogs { get => _cleanupActLogs; set { _cleanupActLogs = value; OnChanged(); } }

    public bool CleanupTrafficSnapshots { get => _cleanupTraffic; set { _cleanupTraffic = value; OnChanged(); } }

    public bool CleanupEndedSessions { get => _cleanupSessions; set { _cleanupSessions = value; OnChanged(); } }

    public bool CleanupRemoteLogs { get => _cleanupRemoteLogs; set { _cleanupRemoteLogs = value; OnChanged(); } }

    public bool CleanupMemberOffers { get => _cleanupMemberOffers; set { _cleanupMemberOffers = value; OnChanged(); } }

    public bool CleanupStockReports { get => _cleanupStockReports; set { _cleanupStockReports = value; OnChanged(); } }

    public string CleanupStatus { get => _cleanupStatus; set { _cleanupStatus = value; OnChanged(); } }

    /// <summary>
    /// It starts as null! and is assigned later through the private setter, so a binding that reads
    /// it before then gets null.
    /// </summary>
    public RelayCommand RunCleanupCommand { get; private set; } = null!;

    // ── Payment Methods ─────────────────────────────────────────────────

    public string NewPmName { get => _pmName; set { _pmName = value; OnChanged(); } }

    /// <summary>
    /// This is an index into PaymentMethodTypeNames and PaymentMethodTypeValues, which are parallel
    /// arrays; for example, index 2 is shown as "Rennetor Credit" and maps to Balance.
    /// </summary>
    public int NewPmTypeIndex { get => _pmTypeIndex; set { _pmTypeIndex = value; OnChanged(); } }

    public string NewPmBankAccount { get => _pmBankAccount; set { _pmBankAccount = value; OnChanged(); } }

    public bool NewPmIsActive { get => _pmIsActive; set { _pmIsActive = value; OnChanged(); } }

    public bool NewPmFullAccessOnly { get => _pmFullAccessOnly; set { _pmFullAccessOnly = value; OnChanged(); } }

    public PaymentMethod? SelectedPaymentMethod
    {
        get => _selectedPaymentMethod;
        // CanDeletePaymentMethod depends on the selection, so it is notified by name. Changing
        // flags on the same selected object does not re-raise it.
        set { _selectedPaymentMethod = value; OnChanged(); OnChanged(nameof(CanDeletePaymentMethod)); }
    }

    /// <summary>
    /// Deletion is allowed only when a method is selected and it is neither a system default nor
    /// delete-protected. For example, selecting a system-default method gives false even when it is
    /// not protected.
    /// </summary>
    public bool CanDeletePaymentMethod =>
        _selectedPaymentMethod != null && !_selectedPaymentMethod.IsSystemDefault && !_selectedPaymentMethod.IsDeleteProtected;

    /// <summary>
    /// Each list has four entries, and they are matched by position. Reordering one list without
    /// the other changes which type a given index saves as.
    /// </summary>
    public IReadOnlyList<string> PaymentMethodTypeNames { get; } = new[]
        { "Money", "Device Payment", "Rennetor Credit", "Bank" };
    public IReadOnlyList<PaymentMethodType> PaymentMethodTypeValues { get; } = new[]
    {
        PaymentMethodType.Cash,
        PaymentMethodType.Pos,
        PaymentMethodType.Balance,
        PaymentMethodType.MobileTransfer
    };

    // ── Commands ────────────────────────────────────────────────────────

    public RelayCommand StartCommand { get; }
    /// <summary>
    /// These get-only command properties can only be assigned in a constructor, so each needs an
    /// assignment there before the view binds to it.
    /// </summary>
    public RelayCommand StopCommand { get; }
    public RelayCommand AddDeviceTypeCommand { get; }
    public RelayCommand DeleteDeviceTypeCommand { get; }
    public RelayCommand SaveDeviceTypesCommand { get; }
    public RelayCommand SaveRatesCommand { get; }
    public RelayCommand AddDeviceCommand    { get; }
    public RelayCommand RemoveDeviceCommand { get; }
    public RelayCommand SaveDevicesCommand  { get; }
    public RelayCommand AddProductCommand    { get; }
    public RelayCommand RemoveProductCommand { get; }
    public RelayCommand SaveProductsCommand  { get; }
    public RelayCommand AddProductGroupCommand   { get; }
    public RelayCommand UpdateProductGroupCommand{ get; }
    public RelayCommand CancelEditProductGroupCommand{ get; }
    public RelayCommand DeleteProductGroupCommand{ get; }
    public RelayCommand AddEmployeeCommand       { get; }
    public RelayCommand RemoveEmployeeCommand    { get; }
    public RelayCommand SaveEmployeesCommand     { get; }
    public RelayCommand ChangeEmployeePasswordCommand { get; }
    public RelayCommand AddUserGroupCommand      { get; }
    public RelayCommand RemoveUserGroupCommand   { get; }
    public RelayCommand SaveUserGroupCommand     { get; }
    public RelayCommand BatchConvertGroupCommand { get; }
    public RelayCommand AddAppCommand        { get; }
    public RelayCommand RemoveAppCommand     { get; }
    public RelayCommand SaveAppsCommand      { get; }
    public RelayCommand CancelAppEditCommand { get; }

    public RelayCommand AddCategoryCommand         { get; }
    public RelayCommand DeleteCategoryCommand      { get; }
    public RelayCommand UpdateAppCategoryCommand      { get; }
    public RelayCommand CancelEditAppCategoryCommand  { get; }

    public RelayCommand SaveSettingsCommand  { get; }
    /// <summary>
    /// Unlike its neighbours, this command uses a private setter with a null! initial value, so it
    /// can be assigned outside a constructor.
    /// </summary>
    public RelayCommand ToggleRulesEditorCommand  { get; private set; } = null!;
    public RelayCommand SaveAutoLoginCommand { get; }
    public RelayCommand SaveClientThemeCommand { get; }
    public RelayCommand SelectPrimaryAccentCommand { get; }
    public RelayCommand SelectSecondaryAccentCommand { get; }
    public RelayCommand CancelBookingCommand { get; }
    public RelayCommand AddPaymentMethodCommand    { get; }
    public RelayCommand DeletePaymentMethodCommand { get; }
    public RelayCommand SavePaymentMethodsCommand  { get; }
    public RelayCommand AddPermGroupCommand    { get; }
    public RelayCommand SavePermGroupCommand   { get; }
    public RelayCommand DeletePermGroupCommand { get; }
    public RelayCommand AddOfferPackageCommand             { get; }
    public RelayCommand SaveOfferPackageCommand            { get; }
    public RelayCommand DeleteOfferPackageCommand          { get; }
    public RelayCommand AssignOfferToAllMembersCommand     { get; }
    public RelayCommand UnassignOfferFromAllMembersCommand { get; }
    public RelayCommand AddNewsCommand       { get; }
    public RelayCommand SaveNewsCommand      { get; }
    public RelayCommand DeleteNewsCommand    { get; }
    public RelayCommand ToggleNewsActiveCommand { get; }
    public RelayCommand BackupNowCommand             { get; }
    public RelayCommand OpenBackupsFolderCommand      { get; }
    public RelayCommand RestoreBackupCommand         { get; }
    public RelayCommand DeleteBackupCommand          { get; }
    public RelayCommand DeleteSelectedBackupsCommand  { get; }
    public RelayCommand RefreshBackupsCommand        { get; }
    public RelayCommand SaveAdminDeviceCommand   { get; }
    public RelayCommand DeleteAdminDeviceCommand { get; }
    public RelayCommand RefreshAdminDevicesCommand { get; }

    // ── Gamification ────────────────────────────────────────────────────────

    public RelayCommand AddMilestoneCommand    { get; }
    public RelayCommand SaveMilestoneCommand   { get; }
    public RelayCommand DeleteMilestoneCommand { get; }

    // ── Security Profiles ──────────────────────────────────────────────

    public RelayCommand AddSecurityProfileCommand    { get; }
    public RelayCommand SaveSecurityProfileCommand   { get; }
    public RelayCommand DeleteSecurityProfileCommand { get; }
    public RelayCommand AddCustomKillCommand         { get; }
    public RelayCommand RemoveCustomKillCommand      { get; }
    public RelayCommand AddWebsiteBlockCommand       { get; }
    public RelayCommand RemoveWebsiteBlockCommand    { get; }
    public RelayCommand AddLogoutAllowedAppCommand   { get; }
    public RelayCommand RemoveLogoutAllowedAppCommand { get; }

    // ── Personal Files ──────────────────────────────────────────────────

    public RelayCommand AddPersonalFileCommand    { get; }
    public RelayCommand EditPersonalFileCommand   { get; }
    public RelayCommand DeletePersonalFileCommand { get; }
    public RelayCommand SetPufDirectoryCommand    { get; }

    // ── Pricing Profiles ─────────────────────────────────────────────────

    public RelayCommand AddPricingProfileCommand    { get; }
    public RelayCommand SavePricingProfileCommand   { get; }
    public RelayCommand DeletePricingProfileCommand { get; }
    /// <summary>
    /// Time rules and daily caps each have their own add and remove or save commands, separate from
    /// the profile's own save and delete commands.
    /// </summary>
    public RelayCommand AddPpTimeRuleCommand        { get; }
    public RelayCommand RemovePpTimeRuleCommand     { get; }
    public RelayCommand AddDailyCapCommand          { get; }
    public RelayCommand SaveDailyCapCommand         { get; }
    public RelayCommand DeleteDailyCapCommand       { get; }

    /// <summary>
    /// This is get-only like most commands here, so it can be assigned only in a constructor or
    /// initializer.
    /// </summary>
    public RelayCommand RunCalcCommand              { get; }
}
