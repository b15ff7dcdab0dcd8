using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Microsoft.Data.Sqlite;
using Rennetor.Server.Services;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Server.ViewModels;

/// <summary>
/// The bound form properties, selections and helpers the other pieces call, over the backing
/// fields declared in MainViewModel.cs; the pricing-profile and daily-cap editors, the personal
/// files, the calculator and the DB clean-up commands.
/// </summary>
public partial class MainViewModel : INotifyPropertyChanged
{
    // ── Server state ──────────────────────────────────────────────────────────
    public bool IsRunning
    {
        get => _isRunning;
        set { _isRunning = value; OnChanged(); StartCommand?.RaiseCanExecuteChanged(); StopCommand?.RaiseCanExecuteChanged(); }
    }

    /// <summary>The port the TCP server listens on; PortSetting is the saved value for the next start.</summary>
    public int Port { get => _port; set { _port = value; OnChanged(); } }
    public string StatusText { get => _statusText; set { _statusText = value; OnChanged(); } }

    public int ConnectedCount => Computers.Count(c => c.IsConnected);
    public int InSessionCount => Computers.Count(c => c.IsInUse);
    public bool HasNoComputers => Computers.Count == 0;
    public bool HasNoProducts => Products.Count == 0;
    public IEnumerable<Computer> FilteredComputers => Computers;

    /// <summary>Stations reported before they have a database Id, keyed by their number.</summary>
    private readonly Dictionary<int, Computer> _pendingPcs = new();

    /// <summary>Hashes the update files once, so the first update request is answered at once.</summary>
    public void PrewarmUpdateChecksums() => _tcpServer.PrewarmUpdateChecksums();

    private void RefreshStats()
    {
        OnChanged(nameof(ConnectedCount));
        OnChanged(nameof(InSessionCount));
        OnChanged(nameof(HasNoComputers));
    }

    /// <summary>Replaces the listed station with the same number, or adds it.</summary>
    private void UpdateComputer(Computer c)
    {
        c.DeviceTypeName = GetDeviceTypeName(c.DeviceType);
        var existing = Computers.FirstOrDefault(x => x.Number == c.Number);
        if (existing != null) Computers[Computers.IndexOf(existing)] = c;
        else { Computers.Add(c); SortComputersByNumber(); }
    }

    private string GetDeviceTypeName(DeviceType type)
        => DeviceTypeDefinitions.FirstOrDefault(d => d.DeviceTypeInt == (int)type)?.Name ?? type.ToString();

    /// <summary>Takes each station's rate from the TCP server's snapshot and reloads the rate list.</summary>
    private void RefreshComputerRates()
    {
        var snapshot = _tcpServer.GetComputerSnapshot();
        foreach (var pc in Computers)
        {
            var s = snapshot.FirstOrDefault(x => x.Number == pc.Number);
            if (s != null) pc.RatePerHour = s.RatePerHour;
        }
        Rates.Clear();
        foreach (var r in _db.GetRates()) Rates.Add(r);
    }

    /// <summary>Proposes the lowest station number not yet used.</summary>
    private void RefreshNextDeviceNumber()
    {
        int n = 1;
        while (Computers.Any(c => c.Number == n)) n++;
        NewDeviceNumber = n;
    }

    private void SendCommandToDevice(int number, string command) => _tcpServer.SendCommandToClient(number, command);

    /// <summary>The database keeps no translated names, so the stored name is shown.</summary>
    private static string ResolveTranslation(string text, SqliteConnection conn, string table, string column, int id) => text;

    private static HashSet<int> ParseIds(string? csv)
        => (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var v) ? v : -1).Where(v => v >= 0).ToHashSet();

    // ── Products ──────────────────────────────────────────────────────────────
    private void RefreshProductStock(int productId)
    {
        var item = Products.FirstOrDefault(p => p.Id == productId);
        if (item == null) return;
        item.Stock = _db.GetProductStock(productId);
        RefreshProductView();
    }

    /// <summary>
    /// Product raises no change notices, so the list view is redrawn; the selection stays. A view
    /// can't be refreshed while a grid row is being edited or added, so then it is left as it is.
    /// </summary>
    private void RefreshProductView()
    {
        var view = CollectionViewSource.GetDefaultView(Products);
        if (view is IEditableCollectionView { IsEditingItem: true } or IEditableCollectionView { IsAddingNew: true }) return;
        view?.Refresh();
    }

    private void CopyProductFrom(Product target, Product src)
    {
        target.Name = src.Name; target.Price = src.Price; target.CostPrice = src.CostPrice;
        target.GroupId = src.GroupId; target.CategoryIds = src.CategoryIds; target.Category = src.Category;
        target.CategoryName = src.CategoryName; target.GroupName = src.GroupName;
        target.Stock = src.Stock; target.TrackStock = src.TrackStock; target.IsActive = src.IsActive;
        target.ImagePath = src.ImagePath; target.LastReportedStock = src.LastReportedStock; target.Delta = src.Delta;
        target.ShowInAdmin = src.ShowInAdmin; target.ShowInClient = src.ShowInClient;
        RefreshProductView();
    }

    public string NewProductName { get => _pName; set { _pName = value; OnChanged(); } }
    public string NewProductPrice { get => _pPrice; set { _pPrice = value; OnChanged(); } }
    public string NewProductCostPrice { get => _pCostPrice; set { _pCostPrice = value; OnChanged(); } }
    public string NewProductStock { get => _pStock; set { _pStock = value; OnChanged(); } }
    public bool NewTrackStock { get => _pTrackStock; set { _pTrackStock = value; OnChanged(); } }
    public bool NewProductActive { get => _pActive; set { _pActive = value; OnChanged(); } }
    public ProductGroup? NewProductGroup { get => _newProductGroup; set { _newProductGroup = value; OnChanged(); } }

    public ProductGroup? SelectedProductGroup { get; set; }
    public string NewProductGroupName { get => _pgName; set { _pgName = value; OnChanged(); } }
    public ProductGroup? SelectedParentProductGroup { get => _selectedParentProductGroup; set { _selectedParentProductGroup = value; OnChanged(); } }
    public ProductGroup? EditingProductGroup
    {
        get => _editingProductGroup;
        set { _editingProductGroup = value; OnChanged(); UpdateProductGroupCommand?.RaiseCanExecuteChanged(); }
    }

    /// <summary>Orders groups by sort order, then name, in place.</summary>
    private void ReSortProductGroups()
    {
        var sorted = ProductGroups.OrderBy(g => g.SortOrder).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            int idx = ProductGroups.IndexOf(sorted[i]);
            if (idx != i) ProductGroups.Move(idx, i);
        }
        OnChanged(nameof(ProductGroupsWithNone));
        OnChanged(nameof(ProductGroupsForProduct));
    }

    private void RefreshProductCategoryTree()
    {
        ProductCategoryTree.Clear();
        var nodes = ProductGroups.ToDictionary(g => g.Id, g => new ProductCategoryNode(g));
        foreach (var g in ProductGroups)
        {
            if (g.ParentId is int pid && pid != g.Id && nodes.TryGetValue(pid, out var parent)) parent.Children.Add(nodes[g.Id]);
            else ProductCategoryTree.Add(nodes[g.Id]);
        }
    }

    // ── Devices ───────────────────────────────────────────────────────────────
    public string? NewDeviceName { get => _newName; set { _newName = value; OnChanged(); } }
    public int NewDeviceNumber { get => _newNum; set { _newNum = value; OnChanged(); } }
    public int NewDeviceTypeIndex { get => _newTypeIdx; set { _newTypeIdx = value; OnChanged(); } }

    // ── Employees ─────────────────────────────────────────────────────────────
    public string EmpUsername { get => _empUser; set { _empUser = value; OnChanged(); } }
    public string EmpPassword { get => _empPass; set { _empPass = value; OnChanged(); } }
    public string EmpName { get => _empName; set { _empName = value; OnChanged(); } }
    public string EmpPhone { get => _empPhone; set { _empPhone = value; OnChanged(); } }
    public string EmpMaxVoidSession { get => _empMaxVoidSession; set { _empMaxVoidSession = value; OnChanged(); } }
    public string EmpMaxVoidProduct { get => _empMaxVoidProduct; set { _empMaxVoidProduct = value; OnChanged(); } }
    public bool EmpFull { get => _empFull; set { _empFull = value; OnChanged(); } }

    /// <summary>Signs the operator out: unlike Lock, the employee and the tab permissions are cleared.</summary>
    private void DoLogout(object? _)
    {
        var who = CurrentEmployee?.Username ?? "unknown";
        IsAuthenticated = false;
        CurrentEmployee = null;
        AuthUsername = "";
        AuthPassword = "";
        AuthError = "";
        AddEmployeeCommand?.RaiseCanExecuteChanged();
        AddLog($"[Auth] '{who}' logged out.");
    }

    // ── User groups ───────────────────────────────────────────────────────────
    public string? UgName { get => _ugName; set { _ugName = value; OnChanged(); } }
    public string? UgSesDiscount { get => _ugSesDisc; set { _ugSesDisc = value; OnChanged(); } }
    public string? UgProdDiscount { get => _ugProdDisc; set { _ugProdDisc = value; OnChanged(); } }
    public string? UgMaxSessions { get => _ugMaxSessions; set { _ugMaxSessions = value; OnChanged(); } }
    public string? UgMaxActiveOffers { get => _ugMaxActiveOffers; set { _ugMaxActiveOffers = value; OnChanged(); } }
    public bool UgExcludeFromMilestones { get => _ugExcludeFromMilestones; set { _ugExcludeFromMilestones = value; OnChanged(); } }
    public bool UgHideLogoutButton { get => _ugHideLogoutButton; set { _ugHideLogoutButton = value; OnChanged(); } }
    public UserGroup? BatchFromGroup { get => _batchFrom; set { _batchFrom = value; OnChanged(); } }
    public UserGroup? BatchToGroup { get => _batchTo; set { _batchTo = value; OnChanged(); } }

    /// <summary>
    /// One row per device type for the selected group; a ticked row is a device type the group
    /// may not use (UserGroup.DisallowedDeviceTypes, saved with the groups).
    /// </summary>
    private void RefreshUgDeviceTypeSelections()
    {
        var disallowed = ParseIds(_selectedGroup?.DisallowedDeviceTypes);
        EditUgDeviceTypeSelections.Clear();
        foreach (var dt in DeviceTypeDefinitions)
        {
            var item = new DeviceTypeSelectionItem(dt, disallowed.Contains(dt.DeviceTypeInt));
            item.PropertyChanged += (_, _) =>
            {
                if (_selectedGroup != null)
                    _selectedGroup.DisallowedDeviceTypes = string.Join(",", EditUgDeviceTypeSelections.Where(i => i.IsSelected).Select(i => i.DeviceType.DeviceTypeInt));
                EditUgDeviceTypeDisplay = SelectionText(EditUgDeviceTypeSelections.Where(i => i.IsSelected).Select(i => i.DeviceType.Name), "None");
            };
            EditUgDeviceTypeSelections.Add(item);
        }
        EditUgDeviceTypeDisplay = SelectionText(EditUgDeviceTypeSelections.Where(i => i.IsSelected).Select(i => i.DeviceType.Name), "None");
    }

    private static string SelectionText(IEnumerable<string> names, string none)
    {
        var list = names.ToList();
        return list.Count == 0 ? none : string.Join(", ", list);
    }

    // ── Apps and app categories ───────────────────────────────────────────────
    public string AppName { get => _appName; set { _appName = value; OnChanged(); } }
    public string AppExePath { get => _appExe; set { _appExe = value; OnChanged(); } }
    public string AppAltExePaths { get => _appAltExe; set { _appAltExe = value; OnChanged(); } }
    public string AppParams { get => _appParams; set { _appParams = value; OnChanged(); } }
    public string AppDesc { get => _appDesc; set { _appDesc = value; OnChanged(); } }
    /// <summary>Form-only toggle: when ticked, the working folder follows the exe's folder.</summary>
    public bool AppUseExeDir
    {
        get => _appUseExeDir;
        set
        {
            _appUseExeDir = value; OnChanged();
            if (value && !string.IsNullOrWhiteSpace(AppExePath)) AppWorkingDir = Path.GetDirectoryName(AppExePath) ?? "";
        }
    }

    /// <summary>One check box per category, ticked for the categories of the selected app.</summary>
    private void RefreshEditAppCategorySelections()
    {
        var ids = ParseIds(_selectedApp?.CategoryIds);
        EditAppCategorySelections.Clear();
        foreach (var cat in AppCategories)
        {
            var item = new CategorySelectionItem(cat, ids.Contains(cat.Id));
            item.PropertyChanged += (_, _) => EditAppCategoryDisplay = SelectionText(EditAppCategorySelections.Where(i => i.IsSelected).Select(i => i.Category.Name), "Uncategorized");
            EditAppCategorySelections.Add(item);
        }
        EditAppCategoryDisplay = SelectionText(EditAppCategorySelections.Where(i => i.IsSelected).Select(i => i.Category.Name), "Uncategorized");
    }

    private void RefreshAppCategoryTree()
    {
        AppCategoryTree.Clear();
        var nodes = AppCategories.ToDictionary(c => c.Id, c => new AppCategoryNode(c));
        foreach (var c in AppCategories)
        {
            if (c.ParentId is int pid && pid != c.Id && nodes.TryGetValue(pid, out var parent)) parent.Children.Add(nodes[c.Id]);
            else AppCategoryTree.Add(nodes[c.Id]);
        }
    }

    // ── Offer packages ────────────────────────────────────────────────────────
    public OfferType[] OfferTypeOptions { get; } = Enum.GetValues<OfferType>();
    public RecurringInterval[] RecurringOptions { get; } = Enum.GetValues<RecurringInterval>();

    public string NewOpName { get => _opName; set { _opName = value; OnChanged(); } }
    public string NewOpDesc { get => _opDesc; set { _opDesc = value; OnChanged(); } }
    public string NewOpPrice { get => _opPrice; set { _opPrice = value; OnChanged(); } }
    public string NewOpAmount { get => _opAmount; set { _opAmount = value; OnChanged(); } }
    public string NewOpPercent { get => _opPercent; set { _opPercent = value; OnChanged(); } }
    public OfferType NewOpType { get => _opType; set { _opType = value; OnChanged(); } }
    public RecurringInterval NewOpRecurring { get => _opRecurring; set { _opRecurring = value; OnChanged(); } }
    public bool NewOpActive { get => _opActive; set { _opActive = value; OnChanged(); } }
    public bool NewOpAllowPayLater { get => _opAllowPayLater; set { _opAllowPayLater = value; OnChanged(); } }
    public bool NewOpAppliesToSessions { get => _opAppliesToSessions; set { _opAppliesToSessions = value; OnChanged(); } }
    public bool NewOpAppliesToProducts { get => _opAppliesToProducts; set { _opAppliesToProducts = value; OnChanged(); } }
    public bool NewOpCbBonusAppliesToSessions { get => _opCbBonusAppliesToSessions; set { _opCbBonusAppliesToSessions = value; OnChanged(); } }
    public bool NewOpCbBonusAppliesToProducts { get => _opCbBonusAppliesToProducts; set { _opCbBonusAppliesToProducts = value; OnChanged(); } }
    public bool NewOpStackable { get => _opStackable; set { _opStackable = value; OnChanged(); } }
    public bool NewOpIsBirthday { get => _opBirthday; set { _opBirthday = value; OnChanged(); } }
    public bool NewOpDynStart { get => _opDynStart; set { _opDynStart = value; OnChanged(); } }
    public bool NewOpDynEnd { get => _opDynEnd; set { _opDynEnd = value; OnChanged(); } }
    public string NewOpPriority { get => _opPriority; set { _opPriority = value; OnChanged(); } }
    public string NewOpMaxSold { get => _opMaxSold; set { _opMaxSold = value; OnChanged(); } }
    public string NewOpMaxDays { get => _opMaxDays; set { _opMaxDays = value; OnChanged(); } }
    public string NewOpMaxCover { get => _opMaxCover; set { _opMaxCover = value; OnChanged(); } }
    public string NewOpAvailFrom { get => _opAvailFrom; set { _opAvailFrom = value; OnChanged(); } }
    public string NewOpAvailTo { get => _opAvailTo; set { _opAvailTo = value; OnChanged(); } }
    public string NewOpDeviceTypeRestriction { get => _opDeviceTypeRestriction; set { _opDeviceTypeRestriction = value; OnChanged(); } }

    /// <summary>Selecting a package copies it into the form, which SaveOfferPackage writes back.</summary>
    public OfferPackage? SelectedOfferPackage
    {
        get => _selectedOfferPackage;
        set
        {
            _selectedOfferPackage = value;
            OnChanged();
            if (value != null)
            {
                NewOpName = value.Name; NewOpDesc = value.Description; NewOpType = value.Type;
                NewOpPrice = value.Price.ToString(); NewOpAmount = value.AmountValue.ToString(); NewOpPercent = value.PercentValue.ToString();
                NewOpRecurring = value.RecurringInterval; NewOpActive = value.IsActive; NewOpAllowPayLater = value.AllowPayLater;
                NewOpAppliesToSessions = value.AppliesToSessions; NewOpAppliesToProducts = value.AppliesToProducts;
                NewOpCbBonusAppliesToSessions = value.CashbackBonusAppliesToSessions; NewOpCbBonusAppliesToProducts = value.CashbackBonusAppliesToProducts;
                NewOpStackable = value.IsStackable; NewOpIsBirthday = value.IsBirthdayOffer;
                NewOpDynStart = value.AllowDynamicStartDate; NewOpDynEnd = value.AllowDynamicEndDate;
                NewOpPriority = value.Priority.ToString(); NewOpMaxSold = value.MaxSoldCount.ToString();
                NewOpMaxDays = value.MaxDays.ToString(); NewOpMaxCover = value.MaxCoverAmount.ToString();
                NewOpAvailFrom = value.AvailableFrom ?? ""; NewOpAvailTo = value.AvailableTo ?? "";
                NewOpDeviceTypeRestriction = value.DeviceTypeRestriction;
                RefreshOpDeviceTypeSelections();
            }
            SaveOfferPackageCommand?.RaiseCanExecuteChanged();
            DeleteOfferPackageCommand?.RaiseCanExecuteChanged();
            AssignOfferToAllMembersCommand?.RaiseCanExecuteChanged();
            UnassignOfferFromAllMembersCommand?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// One check box per device type for the offer form; the ticked types' numbers make
    /// NewOpDeviceTypeRestriction (none ticked = all device types).
    /// </summary>
    private void RefreshOpDeviceTypeSelections()
    {
        var allowed = ParseIds(NewOpDeviceTypeRestriction);
        EditOpDeviceTypeSelections.Clear();
        foreach (var dt in DeviceTypeDefinitions)
        {
            var item = new DeviceTypeSelectionItem(dt, allowed.Contains(dt.DeviceTypeInt));
            item.PropertyChanged += (_, _) =>
            {
                NewOpDeviceTypeRestriction = string.Join(",", EditOpDeviceTypeSelections.Where(i => i.IsSelected).Select(i => i.DeviceType.DeviceTypeInt));
                EditOpDeviceTypeDisplay = SelectionText(EditOpDeviceTypeSelections.Where(i => i.IsSelected).Select(i => i.DeviceType.Name), "All");
            };
            EditOpDeviceTypeSelections.Add(item);
        }
        EditOpDeviceTypeDisplay = SelectionText(EditOpDeviceTypeSelections.Where(i => i.IsSelected).Select(i => i.DeviceType.Name), "All");
    }

    // ── News ──────────────────────────────────────────────────────────────────
    public string NewTitle { get => _newTitle; set { _newTitle = value; OnChanged(); } }
    public string NewBody { get => _newBody; set { _newBody = value; OnChanged(); } }
    public bool NewIsActive { get => _newIsActive; set { _newIsActive = value; OnChanged(); } }
    public string? NewExpiresAt { get => _newExpiresAt; set { _newExpiresAt = value; OnChanged(); } }

    /// <summary>Selecting an item copies it into the form, which SaveNews writes back.</summary>
    public NewsItem? SelectedNewsItem
    {
        get => _selectedNewsItem;
        set
        {
            _selectedNewsItem = value;
            OnChanged();
            if (value != null)
            {
                NewTitle = value.Title; NewBody = value.Body; NewIsActive = value.IsActive;
                NewExpiresAt = DateTime.TryParse(value.ExpiresAt, out var d) ? d.ToString("yyyy-MM-dd") : "";
            }
            SaveNewsCommand?.RaiseCanExecuteChanged();
            DeleteNewsCommand?.RaiseCanExecuteChanged();
        }
    }

    // ── Milestones ────────────────────────────────────────────────────────────
    public ObservableCollection<MilestoneConfig> MilestoneConfigs { get; } = new();
    public MilestoneMetric[] MilestoneMetricOptions { get; } = Enum.GetValues<MilestoneMetric>();

    public string? MsName { get => _msName; set { _msName = value; OnChanged(); } }
    public string? MsDesc { get => _msDesc; set { _msDesc = value; OnChanged(); } }
    public string? MsThreshold { get => _msThreshold; set { _msThreshold = value; OnChanged(); } }
    public OfferPackage? MsRewardPackage { get => _msRewardPackage; set { _msRewardPackage = value; OnChanged(); } }
    public MilestoneMetric MsMetric { get => _msMetric; set { _msMetric = value; OnChanged(); } }
    public bool MsActive { get => _msActive; set { _msActive = value; OnChanged(); } }
    public bool MsRepeatable { get => _msRepeatable; set { _msRepeatable = value; OnChanged(); } }

    /// <summary>Selecting a milestone copies it, with its member groups, into the form.</summary>
    public MilestoneConfig? SelectedMilestoneConfig
    {
        get => _selectedMilestone;
        set
        {
            _selectedMilestone = value;
            OnChanged();
            if (value != null)
            {
                MsName = value.Name; MsDesc = value.Description; MsThreshold = value.ThresholdValue.ToString();
                MsRewardPackage = OfferPackages.FirstOrDefault(p => p.Id == value.RewardOfferPackageId);
                MsMetric = value.Metric; MsActive = value.IsActive; MsRepeatable = value.IsRepeatable;
                RefreshMsUserGroupSelections();
                var ids = ParseIds(value.AllowedUserGroupIds);
                foreach (var i in MsUserGroupSelections) i.IsSelected = ids.Contains(i.Group.Id);
            }
            SaveMilestoneCommand?.RaiseCanExecuteChanged();
            DeleteMilestoneCommand?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>One unticked check box per member group (none ticked = all groups).</summary>
    private void RefreshMsUserGroupSelections()
    {
        MsUserGroupSelections.Clear();
        foreach (var g in UserGroups)
        {
            var item = new UserGroupSelectionItem(g);
            item.PropertyChanged += (_, _) => MsUserGroupDisplay = SelectionText(MsUserGroupSelections.Where(i => i.IsSelected).Select(i => i.Group.Name), "All Groups");
            MsUserGroupSelections.Add(item);
        }
        MsUserGroupDisplay = "All Groups";
    }

    private void ResolveUgNames(MilestoneConfig m)
    {
        var ids = ParseIds(m.AllowedUserGroupIds);
        m.AllowedUserGroupNames = ids.Count == 0 ? "All Groups" : SelectionText(UserGroups.Where(g => ids.Contains(g.Id)).Select(g => g.Name), "All Groups");
    }

    // ── Admin devices and backups ─────────────────────────────────────────────
    /// <summary>"missing" while no admin device is selected; "all" or "limited" for its computer scope.</summary>
    public string PanelScope => _selectedAdminDevice == null ? "missing"
        : string.IsNullOrEmpty(_selectedAdminDevice.AllowedComputers) ? "all" : "limited";

    /// <summary>Selecting a device lists every computer, ticked where the device may control it.</summary>
    public AdminDevice? SelectedAdminDevice
    {
        get => _selectedAdminDevice;
        set
        {
            _selectedAdminDevice = value;
            OnChanged();
            OnChanged(nameof(PanelScope));
            AdminDeviceComputerSelections.Clear();
            if (value != null)
            {
                var allowed = ParseIds(value.AllowedComputers);
                foreach (var pc in Computers)
                    AdminDeviceComputerSelections.Add(new ComputerSelectionItem(pc.Number, pc.Name, allowed.Count == 0 || allowed.Contains(pc.Number)));
            }
            AdminDeviceComputerDisplay = value == null ? "" : PanelScope == "all" ? "All computers" : value.AllowedComputers;
            SaveAdminDeviceCommand?.RaiseCanExecuteChanged();
            DeleteAdminDeviceCommand?.RaiseCanExecuteChanged();
        }
    }

    public BackupFileInfo? SelectedBackup
    {
        get => _selectedBackup;
        set { _selectedBackup = value; OnChanged(); RestoreBackupCommand?.RaiseCanExecuteChanged(); DeleteBackupCommand?.RaiseCanExecuteChanged(); }
    }

    // ── Pricing profiles and time rules ───────────────────────────────────────
    public PricingTimeRuleVm? SelectedPpTimeRule { get; set; }

    /// <summary>
    /// Fills the editor from a profile; null empties it for a new profile. Values are set before
    /// the section flags, so a flag turned off clears only what is already zero.
    /// </summary>
    private void LoadPricingProfileIntoEditor(PricingProfile? p)
    {
        _editPpId = p?.Id;
        EditPpName = p?.Name ?? "";
        EditPpBaseRate = p?.BaseRatePerHour ?? 0m;
        EditPpBaseRateIncludedPlayers = p?.BaseRateIncludedPlayers ?? 1;
        EditPpExtraRate = p?.ExtraPlayerRatePerHour ?? 0m;
        EditPpStartFee = p?.StartFee ?? 0m;
        EditPpMinCost = p?.MinimumTimeCost ?? 0m;
        EditPpBillingBlock = p?.BillingBlockMinutes ?? 0;
        EditPpGracePeriod = p?.GracePeriodSeconds ?? 0;
        EditPpRoundingUnit = p?.RoundingUnit ?? 0;
        EditPpRoundingDir = (int)(p?.RoundingDirection ?? RoundingDirection.Disabled);
        EditPpCarryThreshold = p?.CarryInThreshold ?? 0m;
        EditPpCarryDiscount = p?.CarryInDiscountPct ?? 0;
        EditPpPrepaidBillUsedTime = p?.PrepaidBillForUsedTime ?? false;
        EditPpTimeRules.Clear();
        foreach (var r in (p?.TimeRules ?? new List<PricingTimeRule>()).OrderBy(r => r.SortOrder))
            EditPpTimeRules.Add(new PricingTimeRuleVm(r));

        EditPpExtraRateEnabled = EditPpExtraRate > 0;
        EditPpStartFeeEnabled = EditPpStartFee > 0;
        EditPpGraceEnabled = EditPpGracePeriod > 0;
        EditPpMinCostEnabled = EditPpMinCost > 0;
        EditPpBillingBlockEnabled = EditPpBillingBlock > 0;
        EditPpRoundingEnabled = EditPpRoundingUnit > 0 && EditPpRoundingDir != (int)RoundingDirection.Disabled;
        EditPpCarryInEnabled = EditPpCarryThreshold > 0 || EditPpCarryDiscount > 0;
        EditPpTimeRulesEnabled = EditPpTimeRules.Count > 0;
        OnChanged(nameof(PpEditorTitle));
    }

    private PricingProfile BuildPricingProfileFromEditor()
    {
        int id = _editPpId ?? 0;
        return new PricingProfile
        {
            Id = id,
            Name = (EditPpName ?? "").Trim(),
            BaseRatePerHour = EditPpBaseRate,
            BaseRateIncludedPlayers = EditPpBaseRateIncludedPlayers,
            ExtraPlayerRatePerHour = EditPpExtraRate,
            StartFee = EditPpStartFee,
            MinimumTimeCost = EditPpMinCost,
            BillingBlockMinutes = EditPpBillingBlock,
            GracePeriodSeconds = EditPpGracePeriod,
            RoundingUnit = EditPpRoundingUnit,
            RoundingDirection = (RoundingDirection)EditPpRoundingDir,
            CarryInThreshold = EditPpCarryThreshold,
            CarryInDiscountPct = EditPpCarryDiscount,
            PrepaidBillForUsedTime = EditPpPrepaidBillUsedTime,
            IsDefault = PricingProfiles.FirstOrDefault(x => x.Id == id)?.IsDefault ?? false,
            // Rules are kept in the editor while the section is off, but only saved while it is on.
            TimeRules = EditPpTimeRulesEnabled
                ? EditPpTimeRules.Select((r, i) => r.ToModel(id, i)).ToList()
                : new List<PricingTimeRule>(),
        };
    }

    private void AddPricingProfile(object? _)
    {
        SelectedPricingProfile = null;
        EditPpName = "New Profile";
    }

    private void SavePricingProfile(object? _)
    {
        if (string.IsNullOrWhiteSpace(EditPpName))
        {
            DarkMessageBox.Show("Profile name is required.", "Pricing", MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        var profile = BuildPricingProfileFromEditor();
        profile.Id = _db.SavePricingProfile(profile);
        foreach (var r in profile.TimeRules) r.PricingProfileId = profile.Id;

        var existing = PricingProfiles.FirstOrDefault(x => x.Id == profile.Id);
        if (existing != null)
        {
            // The listed object is updated in place, so device types that point at it keep their link.
            existing.Name = profile.Name; existing.BaseRatePerHour = profile.BaseRatePerHour;
            existing.BaseRateIncludedPlayers = profile.BaseRateIncludedPlayers; existing.ExtraPlayerRatePerHour = profile.ExtraPlayerRatePerHour;
            existing.StartFee = profile.StartFee; existing.MinimumTimeCost = profile.MinimumTimeCost;
            existing.BillingBlockMinutes = profile.BillingBlockMinutes; existing.GracePeriodSeconds = profile.GracePeriodSeconds;
            existing.RoundingUnit = profile.RoundingUnit; existing.RoundingDirection = profile.RoundingDirection;
            existing.CarryInThreshold = profile.CarryInThreshold; existing.CarryInDiscountPct = profile.CarryInDiscountPct;
            existing.PrepaidBillForUsedTime = profile.PrepaidBillForUsedTime; existing.TimeRules = profile.TimeRules;
            CollectionViewSource.GetDefaultView(PricingProfiles)?.Refresh();
            foreach (var dt in DeviceTypeDefinitions.Where(d => d.PricingProfileId == existing.Id))
                dt.InitPricingProfileRef(existing);
        }
        else
        {
            PricingProfiles.Add(profile);
            _selectedPricingProfile = profile;
            OnChanged(nameof(SelectedPricingProfile));
            DeletePricingProfileCommand?.RaiseCanExecuteChanged();
        }
        _editPpId = profile.Id;
        OnChanged(nameof(PpEditorTitle));

        // Station rates follow the profiles, the same order TcpServerService keeps for an Admin save.
        _db.SyncComputerRatesFromPricingProfiles();
        _tcpServer.RefreshComputerRates();
        RefreshComputerRates();
        AddLog($"Pricing profile '{profile.Name}' saved");
        DarkMessageBox.Show("Pricing profile saved.", "Saved", MessageBoxButton.OK, MessageBoxImage.None);
    }

    /// <summary>The default profile is the one rates fall back to, so it cannot be deleted.</summary>
    private bool CanDeletePricingProfile(object? _) => _selectedPricingProfile != null && !_selectedPricingProfile.IsDefault;

    private void DeletePricingProfile(object? _)
    {
        var p = _selectedPricingProfile;
        if (p == null || p.IsDefault) return;
        if (DarkMessageBox.Show($"Delete pricing profile '{p.Name}'?\n\nDevice types using it move to the default profile.",
                "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _db.DeletePricingProfile(p.Id);
        PricingProfiles.Remove(p);
        var def = PricingProfiles.FirstOrDefault(x => x.IsDefault);
        foreach (var dt in DeviceTypeDefinitions.Where(d => d.PricingProfileId == p.Id))
        {
            dt.PricingProfileId = def?.Id;
            dt.InitPricingProfileRef(def);
        }
        SelectedPricingProfile = null;
        _tcpServer.RefreshComputerRates();
        RefreshComputerRates();
        AddLog($"Pricing profile '{p.Name}' deleted");
    }

    /// <summary>A new rule covers every day, the whole day, at the current base rate.</summary>
    private void AddPpTimeRule(object? _)
    {
        EditPpTimeRules.Add(new PricingTimeRuleVm { Label = "Rule", RatePerHour = EditPpBaseRate });
        EditPpTimeRulesEnabled = true;
    }

    private void RemovePpTimeRule(object? p)
    {
        if ((p as PricingTimeRuleVm ?? SelectedPpTimeRule) is { } rule) EditPpTimeRules.Remove(rule);
    }

    // ── Daily caps ────────────────────────────────────────────────────────────
    public ObservableCollection<CapDeviceTypeItem> EditCapDeviceTypes { get; } = new();
    public decimal EditCapAmount { get => _editCapAmount; set { _editCapAmount = value; OnChanged(); } }
    public string CapEditorTitle => _editCapId == null ? "New Daily Cap" : $"Edit: {_editCapName}";

    private string ResolveCapDeviceTypeNames(string ids)
    {
        var set = ParseIds(ids);
        return set.Count == 0 ? "All Devices" : SelectionText(DeviceTypeDefinitions.Where(d => set.Contains(d.Id)).Select(d => d.Name), "All Devices");
    }

    private void LoadDailyCapIntoEditor(DailyCapRule? cap)
    {
        _editCapId = cap?.Id;
        EditCapName = cap?.Name ?? "";
        EditCapAmount = cap?.Amount ?? 0m;
        var ids = ParseIds(cap?.DeviceTypeIds);
        foreach (var item in EditCapDeviceTypes) item.IsSelected = ids.Contains(item.Id);
        OnChanged(nameof(CapEditorTitle));
    }

    private void AddDailyCap(object? _)
    {
        SelectedDailyCap = null;
        EditCapName = "Daily Cap";
    }

    /// <summary>No device type ticked makes the cap apply to all device types.</summary>
    private void SaveDailyCap(object? _)
    {
        if (EditCapAmount <= 0)
        {
            DarkMessageBox.Show("Amount must be greater than zero.", "Daily Cap", MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        var rule = new DailyCapRule
        {
            Id = _editCapId ?? 0,
            Name = (EditCapName ?? "").Trim(),
            Amount = EditCapAmount,
            DeviceTypeIds = string.Join(",", EditCapDeviceTypes.Where(i => i.IsSelected).Select(i => i.Id)),
        };
        rule.Id = _db.SaveDailyCapRule(rule);
        rule.DeviceTypeNames = ResolveCapDeviceTypeNames(rule.DeviceTypeIds);
        var existing = DailyCaps.FirstOrDefault(c => c.Id == rule.Id);
        if (existing != null)
        {
            existing.Name = rule.Name; existing.Amount = rule.Amount;
            existing.DeviceTypeIds = rule.DeviceTypeIds; existing.DeviceTypeNames = rule.DeviceTypeNames;
            CollectionViewSource.GetDefaultView(DailyCaps)?.Refresh();
        }
        else
        {
            DailyCaps.Add(rule);
            _selectedDailyCap = rule;
            OnChanged(nameof(SelectedDailyCap));
            DeleteDailyCapCommand?.RaiseCanExecuteChanged();
        }
        _editCapId = rule.Id;
        OnChanged(nameof(CapEditorTitle));
        AddLog($"Daily cap '{rule.Name}' saved");
    }

    private bool CanDeleteDailyCap(object? _) => _selectedDailyCap != null;

    private void DeleteDailyCap(object? _)
    {
        var cap = _selectedDailyCap;
        if (cap == null) return;
        if (DarkMessageBox.Show($"Delete daily cap '{cap.Name}'?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes) return;
        _db.DeleteDailyCapRule(cap.Id);
        DailyCaps.Remove(cap);
        SelectedDailyCap = null;
        AddLog($"Daily cap '{cap.Name}' deleted");
    }

    // ── Calculator ────────────────────────────────────────────────────────────
    private string _calcResult = "";
    public int CalcPlayers { get => _calcPlayers; set { _calcPlayers = value; OnChanged(); } }
    public decimal CalcBalance { get => _calcBalance; set { _calcBalance = value; OnChanged(); } }
    public DateTime CalcBaseDate { get => _calcBaseDate; set { _calcBaseDate = value; OnChanged(); } }
    public string CalcBaseTime { get => _calcBaseTime; set { _calcBaseTime = value; OnChanged(); } }
    public OfferPackage? SelectedCalcOffer { get => _selectedCalcOffer; set { _selectedCalcOffer = value; OnChanged(); } }
    public string CalcResult { get => _calcResult; set { _calcResult = value; OnChanged(); } }

    /// <summary>
    /// How long the balance lasts on the profile in the editor, from the base date and time, for
    /// the given players: minute by minute through PricingEngine, up to one day. A bonus offer adds
    /// its amount to the balance; a discount offer on sessions lowers each cost by its percentage.
    /// </summary>
    private void RunCalc(object? _)
    {
        var profile = BuildPricingProfileFromEditor();
        var date = CalcBaseDate == default ? DateTime.Today : CalcBaseDate.Date;
        var start = TimeSpan.TryParse(CalcBaseTime, out var t) ? date + t : date + DateTime.Now.TimeOfDay;
        int players = Math.Max(1, CalcPlayers);
        decimal balance = CalcBalance;
        var offer = SelectedCalcOffer;
        if (offer is { Type: OfferType.BonusCharge }) balance += offer.AmountValue;
        decimal discount = offer is { Type: OfferType.Discount, AppliesToSessions: true } ? offer.PercentValue : 0m;

        int minutes = 0;
        decimal cost = 0m;
        for (int m = 1; m <= 24 * 60; m++)
        {
            var r = PricingEngine.Calculate(profile, start, start.AddMinutes(m), players, balance, 0m, 0m, CurrentCurrencyCode);
            var c = r.TotalCost * (100m - discount) / 100m;
            if (c > balance) break;
            minutes = m; cost = c;
        }
        CalcResult = $"{MoneyFormatter.Format(balance, CurrentCurrencyCode)} buys {minutes / 60}h {minutes % 60:D2}m for {players} player(s) " +
                     $"from {start:yyyy-MM-dd HH:mm} (cost {MoneyFormatter.Format(cost, CurrentCurrencyCode)}).";
    }

    // ── DB clean-up ───────────────────────────────────────────────────────────
    private void RunCleanup(object? _)
    {
        if (!int.TryParse(CleanupDays, out var days) || days < 1)
        {
            CleanupStatus = "Enter the age in days (1 or more).";
            return;
        }
        if (!(CleanupActivityLogs || CleanupTrafficSnapshots || CleanupEndedSessions || CleanupRemoteLogs || CleanupMemberOffers || CleanupStockReports))
        {
            CleanupStatus = "Select at least one kind of record.";
            return;
        }
        if (DarkMessageBox.Show($"Delete the selected records older than {days} days? Financial records are kept.",
                "DB Cleanup", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        int deleted = _db.CleanupOldData(days, CleanupActivityLogs, CleanupTrafficSnapshots,
            CleanupEndedSessions, CleanupRemoteLogs, CleanupMemberOffers, CleanupStockReports);
        CleanupStatus = $"{deleted} record(s) deleted.";
        AddLog($"DB cleanup: {deleted} record(s) older than {days} days deleted");
    }

    // ── Personal files ────────────────────────────────────────────────────────
    /// <summary>Adds an active file/directory entry with the next free "Personal Files N" name.</summary>
    private void AddPersonalFile(object? _)
    {
        int n = PersonalFiles.Count + 1;
        while (PersonalFiles.Any(p => p.Name.Equals($"Personal Files {n}", StringComparison.OrdinalIgnoreCase))) n++;
        UpsertPersonalFile(new PersonalFileConfig { Name = $"Personal Files {n}", IsActive = true, Type = PersonalFileType.FileSystem });
    }

    /// <summary>Saves the edits made to the selected entry.</summary>
    private void EditPersonalFile(object? _)
    {
        if (SelectedPersonalFile != null) UpsertPersonalFile(SelectedPersonalFile);
    }

    private bool CanEditPersonalFile(object? _) => _selectedPersonalFile != null;
    private bool CanDeletePersonalFile(object? _) => _selectedPersonalFile != null;

    private void DeletePersonalFile(object? _)
    {
        var cfg = _selectedPersonalFile;
        if (cfg == null) return;
        if (DarkMessageBox.Show($"Delete Personal Files entry '{cfg.Name}'?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes) return;
        _db.DeletePersonalFileConfig(cfg.Id);
        _tcpServer.DeleteGuestDefaultCache(cfg.Id);
        PersonalFiles.Remove(cfg);
        SelectedPersonalFile = null;
        AddLog($"Personal Files entry '{cfg.Name}' deleted");
    }

    /// <summary>Stores the folder where members' personal files are kept on this server.</summary>
    private void SetPufDirectory(object? _)
    {
        if (string.IsNullOrWhiteSpace(PufDirectoryInput)) return;
        var dir = PufDirectoryInput.Trim();
        try { Directory.CreateDirectory(dir); }
        catch (Exception ex)
        {
            DarkMessageBox.Show("Could not use this folder: " + ex.Message, "Personal Files", MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        _db.SetSetting("PersonalFilesDirectory", dir);
        PufDirectoryInput = dir;
        AddLog($"Personal Files folder set to '{dir}'");
    }
}
