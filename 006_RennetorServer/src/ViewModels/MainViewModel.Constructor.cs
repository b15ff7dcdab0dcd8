/*
 * Builds the server's main view model: it creates the services, subscribes to their events, loads
 * stored data and settings into its collections and fields, and creates the UI commands. One
 * DatabaseService is created first and passed into the services that need it. The TCP server and
 * the booking reminder raise events that are posted to the WPF dispatcher, where they change
 * Computers, Products, the log and booking warnings. Loading order matters: device types, security
 * profiles, pricing profiles and product groups must be in their collections before later loops
 * resolve ids against them.
 */
using System.ComponentModel;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;
using Rennetor.Server.Data;
using Rennetor.Server.Services;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Server.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Runs once per instance. Everything below it runs on the thread that constructs the view
    /// model.
    /// </summary>
    public MainViewModel()
    {
        // These two calls run before _db is assigned, so they run without the database or any
        // service.
        InitPermissionItems();
        InitGroupPermissionItems();
        // This single DatabaseService instance is passed to every service built below that takes
        // one.
        _db = new DatabaseService();
        _sessionService = new SessionService(_db);
        _license = new LicenseService(_db);
        // The expiry notifier takes the license service, so _license must be created first.
        _licenseExpiry = new LicenseExpiryNotifier(_db, _license);
        // The TCP server takes the session service and the license service built just above, so
        // this line must stay after them.
        _tcpServer = new TcpServerService(_db, _sessionService, _license);
        _udp = new UdpDiscoveryService();
        _bookingReminder = new BookingReminderService(_db);
        // The traffic tracker and the auto-shutdown service both take the same _tcpServer
        // instance, so they are created after it.
        _trafficTracker = new TrafficTrackerService(_db, _tcpServer);
        _autoShutdown = new AutoShutdownService(_db, _tcpServer);
        _backupService = new BackupService(_db);
        var _appVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        AddLog(_appVer != null ? $"Rennetor Server v{_appVer.Major}.{_appVer.Minor}.{_appVer.Build} started" : "Rennetor Server started");
        // Any add, remove or clear on Computers raises the three derived properties, including the
        // initial fill and each rebuild below.
        Computers.CollectionChanged += (_, _) =>
        {
            OnChanged(nameof(HasNoComputers));
            OnChanged(nameof(ConnectedCount));
            OnChanged(nameof(InSessionCount));
        };
        // NotifyHook is set through the type name, so one hook serves every Computer instance. A
        // later assignment replaces it.
        Computer.NotifyHook = (pc, prop) =>
        {
            // The hook replaces the Computer's own raise, so the change is raised here first.
            pc.RaisePropertyChanged(prop ?? "");
            // A change in IsConnected can change both counts. A change in Status can change only
            // the in-session count. A null property name is raised as an empty string, which WPF
            // bindings take to mean that all properties changed.
            if (prop == nameof(Computer.IsConnected))
            {
                OnChanged(nameof(ConnectedCount));
                OnChanged(nameof(InSessionCount));
            }
            else if (prop == nameof(Computer.Status))
                OnChanged(nameof(InSessionCount));
        };
        // BeginInvoke queues AddLog on the UI dispatcher, so the log is only changed there. While
        // App.Current is null, the message is dropped.
        _tcpServer.LogMessage += msg => App.Current?.Dispatcher.BeginInvoke(() => AddLog(msg));
        // Each handler runs on the dispatcher. A null pc skips the pending branches and goes
        // straight to the full rebuild.
        _tcpServer.ComputerStatusChanged += pc =>
            App.Current?.Dispatcher.BeginInvoke((Action)(() =>
            {
                // A station with Id 0 is kept in _pendingPcs, keyed by PcNumber, and shown at once
                // without rebuilding the list. A repeat for the same number keeps the first
                // instance and only resets its Id to 0.
                if (pc != null && pc.Id == 0)
                {
                    if (_pendingPcs.TryGetValue(pc.Number, out var existing))
                        existing.Id = 0;
                    else
                    {
                        _pendingPcs[pc.Number] = pc;
                        Computers.Add(pc);
                        SortComputersByNumber();
                    }
                    // Returning here skips the full rebuild, so a pending station appears without
                    // the list being cleared.
                    return;
                }

                if (pc != null)
                {
                    // A station with a nonzero Id whose number has a pending entry replaces it.
                    // The pending instance is removed from the list only if it is a different
                    // object. Its key is then removed from _pendingPcs in either case.
                    if (_pendingPcs.TryGetValue(pc.Number, out var old) && old != pc)
                        Computers.Remove(old);
                    _pendingPcs.Remove(pc.Number);
                    AppliedTheme.UpdateDeviceAllowedColors(pc.Number);
                }

                // The rebuild clears Computers and refills it from the server snapshot. The device
                // type names must be set again because the snapshot entries do not come with them
                // filled in here.
                Computers.Clear();
                foreach (var c in _tcpServer.GetComputerSnapshot())
                {
                    c.DeviceTypeName = GetDeviceTypeName(c.DeviceType);
                    Computers.Add(c);
                }
                // Pending stations are appended after the snapshot so they survive the rebuild,
                // and the sort then puts them among the others by number.
                foreach (var kv in _pendingPcs)
                    Computers.Add(kv.Value);
                SortComputersByNumber();
                // FilteredComputers is raised here but not in the pending branch above.
                OnChanged(nameof(FilteredComputers));
                OnChanged(nameof(HasNoComputers));
                OnChanged(nameof(ConnectedCount));
                OnChanged(nameof(InSessionCount));
            }));

        _tcpServer.ProductStockChanged += productId =>
            App.Current?.Dispatcher.BeginInvoke((Action)(() =>
            {
                // A product id of zero or less means a full reload of the stored stock, so the
                // rebuilt list shows the new totals.
                if (productId <= 0)
                {
                    // This is a full reload. Products is cleared and refilled, and each group name
                    // goes through ResolveTranslation using the one connection opened here. The
                    // connection is disposed when the block returns.
                    Products.Clear();
                    using var connS = _db.GetConnection();
                    foreach (var p in _db.GetProducts(false))
                    {
                        // A product whose GroupId is null, or matches no loaded group, is shown as
                        // "Uncategorized".
                        p.CategoryName = p.GroupId.HasValue
                            ? ProductGroups.FirstOrDefault(g => g.Id == p.GroupId.Value) is { } pg
                                ? ResolveTranslation(pg.Name, connS, "ProductGroups", "Name", pg.Id)
                                : "Uncategorized"
                            : "Uncategorized";
                        Products.Add(p);
                    }
                    return;
                }
                // An id that is not in Products is ignored, so nothing is loaded for it.
                var listItem = Products.FirstOrDefault(x => x.Id == productId);
                if (listItem != null)
                {
                    // The whole product list is read again and only the matching id is kept. If
                    // that id is gone from the store, the view is refreshed instead of being
                    // copied into.
                    var fresh = _db.GetProducts(false).FirstOrDefault(p => p.Id == productId);
                    if (fresh != null)
                    {
                        fresh.CategoryName = fresh.GroupId.HasValue
                            ? ProductGroups.FirstOrDefault(g => g.Id == fresh.GroupId.Value)?.Name ?? "Uncategorized"
                            : "Uncategorized";
                        // The instance already in Products is kept in place and passed together
                        // with fresh to CopyProductFrom.
                        CopyProductFrom(listItem, fresh);
                    }
                    else
                        RefreshProductView();
                    OnChanged(nameof(HasNoProducts));
                }
            }));

        // A null ComputerName falls back to the number. A booking for PC 4 at 18:30 logs "Booking
        // reminder - PC #4 at 18:30".
        _bookingReminder.BookingReminder += b =>
            App.Current?.Dispatcher.BeginInvoke(() => AddLog($"Booking reminder - {b.ComputerName ?? $"PC #{b.ComputerNumber}"} at {b.StartTime:HH:mm}"));

        // The forwarders tell the admins and the booked PC; the handlers here update this display.
        _bookingReminder.BookingReminder += HandleReminderBookingReady;
        _bookingReminder.BookingWarningForPc += HandleReminderBookingReady3;
        // This is a second subscriber on the same event. It updates only the local Computer's
        // label and ignores numbers that are not in Computers.
        _bookingReminder.BookingWarningForPc += (pcNum, b, isNow) =>
            App.Current?.Dispatcher.BeginInvoke((Action)(() =>
            {
                var pc = Computers.FirstOrDefault(c => c.Number == pcNum);
                if (pc == null) return;
                // When isNow is true, the warning text is cleared. Otherwise it reads, for
                // example, "Booking at 14:00".
                if (isNow)
                {
                    pc.BookingWarning = "";
                }
                else
                {
                    pc.BookingWarning = $"Booking at {b.StartTime:HH:mm}";
                }
            }));

        // Both handlers are attached before Start is called on the notifier.
        _licenseExpiry.ExpiryReminder += HandleLicenseWarning;
        // This is subscribed before the initial computers are added below, so
        // OnLimitedDevicesChanged also runs for each of those adds.
        Computers.CollectionChanged += OnLimitedDevicesChanged;
        _licenseExpiry.Start();

        // The two Ensure calls and RefreshComputerRates run before the profile lists are read
        // below, so those reads see anything the Ensure calls write.
        _db.EnsureDefaultPricingProfile();
        _db.EnsureDefaultSecurityProfile();
        _tcpServer.RefreshComputerRates();
        foreach (var dt in _db.GetDeviceTypeDefinitions())
            DeviceTypeDefinitions.Add(dt);
        foreach (var spRow in _db.GetSecurityProfiles())
            SecurityProfiles.Add(spRow);
        foreach (var pf in _db.GetPersonalFileConfigs())
            PersonalFiles.Add(pf);
        // When the setting is absent, the directory is UserFiles under AppPaths.ServerData.
        _pufDirectoryInput = _db.GetSetting("PersonalFilesDirectory",
            System.IO.Path.Combine(Rennetor.Shared.Helpers.AppPaths.ServerData, "UserFiles"));
        foreach (var pp in _db.GetAllPricingProfiles())
            PricingProfiles.Add(pp);
        // This loop builds the selectable device types from the definitions loaded above, so it
        // must follow that loop.
        foreach (var dt in DeviceTypeDefinitions)
            EditCapDeviceTypes.Add(new CapDeviceTypeItem { Id = dt.Id, Name = dt.Name });
        foreach (var cap in _db.GetDailyCapRules())
        {
            // Each cap rule's list of device type ids is turned into display names before the rule
            // is added.
            cap.DeviceTypeNames = ResolveCapDeviceTypeNames(cap.DeviceTypeIds);
            DailyCaps.Add(cap);
        }
        // Profile ids are resolved to the instances already in SecurityProfiles and
        // PricingProfiles, so both lists must be loaded first. An id with no match passes null to
        // the Init call.
        foreach (var dt in DeviceTypeDefinitions)
        {
            var sp = dt.SecurityProfileId is int spi ? SecurityProfiles.FirstOrDefault(s => s.Id == spi) : null;
            dt.InitSecurityProfileRef(sp);
            var pp = dt.PricingProfileId is int pi ? PricingProfiles.FirstOrDefault(p => p.Id == pi) : null;
            dt.InitPricingProfileRef(pp);
        }
        // The first fill of Computers uses the same snapshot and the same device type naming as
        // the rebuild handler.
        foreach (var pc in _tcpServer.GetComputerSnapshot())
        {
            pc.DeviceTypeName = GetDeviceTypeName(pc.DeviceType);
            Computers.Add(pc);
        }
        SortComputersByNumber();
        LoadDeviceOrder();
        RefreshNextDeviceNumber();
        foreach (var r in _db.GetRates())
            Rates.Add(r);
        foreach (var g in _db.GetProductGroups())
            ProductGroups.Add(g);
        // ProductGroups must be loaded before the product loop, which looks up category names in
        // it. These names are not passed through ResolveTranslation.
        ReSortProductGroups();
        foreach (var p in _db.GetProducts(false))
        {
            p.CategoryName = p.GroupId.HasValue
                ? ProductGroups.FirstOrDefault(g => g.Id == p.GroupId.Value)?.Name ?? "Uncategorized"
                : "Uncategorized";
            Products.Add(p);
        }
        foreach (var e in _db.GetEmployees())
            Employees.Add(e);
        foreach (var eg in _db.GetEmployeeGroups())
            EmployeeGroups.Add(eg);
        foreach (var ug in _db.GetUserGroups())
            UserGroups.Add(ug);
        // This runs after UserGroups is filled, so the selections are built against the loaded
        // groups.
        RefreshMsUserGroupSelections();
        foreach (var cat in _db.GetAppCategories())
            AppCategories.Add(cat);
        OnChanged(nameof(HasSidebarCategory));
        RefreshParentCategoryOptions();
        // The parent category list is refreshed first, so NoParentCategory is selected against the
        // current options.
        SelectedParentCategory = NoParentCategory;
        foreach (var app in _db.GetApps(false))
        {
            // When CategoryName is empty, it is built from the comma-separated CategoryIds. For
            // "3,,7", the empty entry is skipped and ids 3 and 7 are parsed. The names of matching
            // categories are joined with ", ". Ids with no category are dropped, and if none
            // match, the result is "Uncategorized". A non-numeric entry makes int.Parse throw.
            if (string.IsNullOrEmpty(app.CategoryName) || app.CategoryName == string.Empty)
            {
                var ids = app.CategoryIds.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse);
                var names = AppCategories.Where(c => ids.Contains(c.Id)).Select(c => c.Name).ToList();
                app.CategoryName = names.Count == 0 ? "Uncategorized" : string.Join(", ", names);
            }
            Apps.Add(app);
        }
        RefreshEditAppCategorySelections();
        RefreshAppCategoryTree();
        RefreshProductCategoryTree();
        foreach (var b in _db.GetBookings(true))
            Bookings.Add(b);
        foreach (var pm in _db.GetPaymentMethods(false, true))
            PaymentMethods.Add(pm);
        foreach (var p in _db.GetOfferPackages())
            OfferPackages.Add(p);
        foreach (var n in _db.GetNewsItems(false))
            NewsItems.Add(n);
        foreach (var m in _db.GetMilestoneConfigs())
        {
            // A milestone whose package is not in OfferPackages shows its id instead, for example
            // "#5".
            m.RewardOfferPackageName = OfferPackages.FirstOrDefault(p => p.Id == m.RewardOfferPackageId)?.Name
                ?? $"#{m.RewardOfferPackageId}";
            ResolveUgNames(m);
            MilestoneConfigs.Add(m);
        }
        foreach (var b in _backupService.ListBackups())
            Backups.Add(b);
        foreach (var d in _db.GetAdminDevices())
            AdminDevices.Add(d);
        RefreshOpDeviceTypeSelections();
        // If nothing is stored, the hotkey is "F6".
        _secretKey = _db.GetSetting("SecretHotkey", "F6");
        // Flag settings count as on only when the stored text is exactly "1". Any other text turns
        // the flag off, whatever its default.
        _allowEmpFreeLogin = _db.GetSetting("AllowEmployeeFreeLogin", "1") == "1";
        // On failure, int.TryParse writes 0 to the field, so text that does not parse gives 0 even
        // when the default is nonzero.
        int.TryParse(_db.GetSetting("AutoShutdownMinutes", "0"), out _autoShutdownMinutes);
        int.TryParse(_db.GetSetting("AdminTimeoutMinutes", "0"), out _adminTimeoutMinutes);
        int.TryParse(_db.GetSetting("AutoScreenOffMinutes", "0"), out _autoScreenOffMinutes);
        _clientBookingReminder = _db.GetSetting("ClientBookingReminder", "1") == "1";
        _allowBalanceTransfer = _db.GetSetting("AllowBalanceTransfer", "1") == "1";
        _enableNews = _db.GetSetting("EnableNews", "1") == "1";
        _enableLeaderboard = _db.GetSetting("EnableLeaderboard", "1") == "1";
        int.TryParse(_db.GetSetting("DefaultLeaderboardGameId", "0"), out _defaultLeaderboardGameId);
        foreach (var g in _db.GetLeaderboardGames())
            LeaderboardGameOptions.Add(g);
        _clientShowTransactions = _db.GetSetting("ClientShowTransactions", "1") == "1";
        _clientShowMilestones = _db.GetSetting("ClientShowMilestones", "1") == "1";
        _clientShowHardwareInfo = _db.GetSetting("ClientShowHardwareInfo", "1") == "1";
        _clientShowBookSeat = _db.GetSetting("ClientShowBookSeat", "1") == "1";
        _clientShowGiftOffer = _db.GetSetting("ClientShowGiftOffer", "1") == "1";
        _clientShowGameWish = _db.GetSetting("ClientShowGameWish", "1") == "1";
        _clientShowProductOrdering = _db.GetSetting("ClientShowProductOrdering", "1") == "1";
        _clientShowOnlineMembers = _db.GetSetting("ClientShowOnlineMembers", "1") == "1";
        _clientShowHelpRequest = _db.GetSetting("ClientShowHelpRequest", "1") == "1";
        _clientShowAccentColorPicker = _db.GetSetting("ClientShowAccentColorPicker", "1") == "1";
        _hiddenTrayIcons = _db.GetSetting("HiddenTrayIcons", "");
        _enableSoundRemaining10m = _db.GetSetting("EnableSoundRemaining10m", "1") == "1";
        _enableSoundMessageFromAdmin = _db.GetSetting("EnableSoundMessageFromAdmin", "1") == "1";
        _enableSoundBooking30m = _db.GetSetting("EnableSoundBooking30m", "1") == "1";
        _enableSoundBooking10m = _db.GetSetting("EnableSoundBooking10m", "1") == "1";
        _allowReplyToMessages = _db.GetSetting("AllowReplyToMessages", "0") == "1";
        _enableBroadcast = _db.GetSetting("EnableBroadcast", "1") == "1";
        _requireRulesAcceptance = _db.GetSetting("RequireRulesAcceptance", "0") == "1";
        _clientRulesText = _db.GetSetting("ClientRulesText", "");
        _centerName = _db.GetSetting("CenterName", "");
        _clientShowRulesButton = _db.GetSetting("ClientShowRulesButton", "0") == "1";
        // With no stored value this is 24. A stored value that does not parse gives 0, not 24. The
        // same holds for the retention days, whose default is 60.
        int.TryParse(_db.GetSetting("BackupIntervalValue", "24"), out _backupIntervalValue);
        _backupIntervalUnit = _db.GetSetting("BackupIntervalUnit", "Hours");
        int.TryParse(_db.GetSetting("BackupRetentionDays", "60"), out _backupRetentionDays);
        _autoLoginUsername = _db.GetSetting("AutoLoginUsername", "");
        // The stored password is passed through UnprotectPassword before it is kept in the field.
        _autoLoginPassword = UnprotectPassword(_db.GetSetting("AutoLoginPassword", ""));
        // The server and client languages fall back to the "Language" setting, and then to "en".
        // The admin language falls back to "en" only.
        _languageServer = _db.GetSetting("LanguageServer", _db.GetSetting("Language", "en"));
        _languageAdmin = _db.GetSetting("LanguageAdmin", "en");
        _languageClient = _db.GetSetting("LanguageClient", _db.GetSetting("Language", "en"));
        // The server language is applied to the app at once, before the commands are created.
        CurrentLanguageCode = _languageServer;
        App.ApplyLanguage(_languageServer);
        // If no currency is stored, "IRT" is used. The same value goes to both the public property
        // and the backing field.
        var savedCur = _db.GetSetting("Currency", "IRT");
        CurrentCurrencyCode = savedCur;
        _currency = savedCur;
        _calendarSystem = _db.GetSetting("CalendarSystem", "Christian");
        // The port fields are set only when the stored text parses. Otherwise they keep the values
        // they already had.
        if (int.TryParse(_db.GetSetting("ServerPort", "7000"), out var port))
        {
            _port = port;
            _portSetting = port;
        }
        // The tax settings are read once and copied field by field.
        var tax = _db.GetTaxSettings();
        _taxEnabled = tax.Enabled;
        _sessionTaxRate = tax.SessionRate;
        _sessionTaxMode = tax.SessionMode;
        _productTaxRate = tax.ProductRate;
        _productTaxMode = tax.ProductMode;
        LoadClientThemeFromSettings();

        // The second argument of a RelayCommand, where given, decides whether the command can run.
        // Commands without one are always enabled.
        AuthCommand = new RelayCommand(LoginExecute);
        LogoutCommand = new RelayCommand(DoLogout);
        // Start and Stop each have their own can-execute checks, CanStart and CanStop.
        StartCommand = new RelayCommand(StartServer, CanStart);
        StopCommand = new RelayCommand(StopServer_Executed, CanStop);
        AddDeviceTypeCommand = new RelayCommand(AddDeviceTypeExecute);
        DeleteDeviceTypeCommand = new RelayCommand(DeleteDeviceTypeExecute);
        SaveDeviceTypesCommand = new RelayCommand(SaveDeviceTypesExecute);
        SaveRatesCommand = new RelayCommand(RefreshRatesExecute);
        AddDeviceCommand = new RelayCommand(AddDevice);
        RemoveDeviceCommand = new RelayCommand(RemoveDevice, CanRemoveDevice);
        SaveDevicesCommand = new RelayCommand(SaveDevices, CanSaveDevices);
        AddProductCommand = new RelayCommand(AddProduct);
        RemoveProductCommand = new RelayCommand(RemoveProduct);
        SaveProductsCommand = new RelayCommand(SaveProducts);
        AddProductGroupCommand = new RelayCommand(AddProductGroup);
        UpdateProductGroupCommand = new RelayCommand(EditProductGroup, CanEditProductGroup);
        CancelEditProductGroupCommand = new RelayCommand(CancelEditProductGroup);
        DeleteProductGroupCommand = new RelayCommand(RemoveProductGroup);
        AddEmployeeCommand = new RelayCommand(AddEmployee, CanAddEmployee);
        RemoveEmployeeCommand = new RelayCommand(RemoveEmployee);
        SaveEmployeesCommand = new RelayCommand(SaveEmployees);
        ChangeEmployeePasswordCommand = new RelayCommand(ChangePassword, CanChangePassword);
        AddUserGroupCommand = new RelayCommand(AddUserGroup);
        RemoveUserGroupCommand = new RelayCommand(RemoveUserGroup);
        SaveUserGroupCommand = new RelayCommand(SaveUserGroups);
        BatchConvertGroupCommand = new RelayCommand(RunBatchConvert);
        AddAppCommand = new RelayCommand(AddApp);
        SaveAppsCommand = new RelayCommand(UpdateApp);
        RemoveAppCommand = new RelayCommand(DeleteApp);
        CancelAppEditCommand = new RelayCommand(ClearAppForm, CanEditDelete);
        AddCategoryCommand = new RelayCommand(AddAppCategory);
        DeleteCategoryCommand = new RelayCommand(DeleteAppCategory);
        UpdateAppCategoryCommand = new RelayCommand(UpdateAppCategory, CanSaveAppCategory);
        CancelEditAppCategoryCommand = new RelayCommand(ClearAppCategoryForm);
        SaveSettingsCommand = new RelayCommand(SaveSettings);
        // Toggles the rules editor open and closed.
        ToggleRulesEditorCommand = new RelayCommand(ToggleRulesEditor);
        SaveAutoLoginCommand = new RelayCommand(SaveAutoLogin);
        SelectPrimaryAccentCommand = new RelayCommand(SetAccentColor);
        SelectSecondaryAccentCommand = new RelayCommand(SetAccentColor2);
        SaveClientThemeCommand = new RelayCommand(SaveTheme);
        CancelBookingCommand = new RelayCommand(CancelBooking);
        AddPaymentMethodCommand = new RelayCommand(AddPaymentMethod);
        DeletePaymentMethodCommand = new RelayCommand(DeletePaymentMethod);
        SavePaymentMethodsCommand = new RelayCommand(SavePaymentMethods);
        AddPermGroupCommand = new RelayCommand(AddPermGroup);
        SavePermGroupCommand = new RelayCommand(SavePermGroup, CanEditGroup);
        DeletePermGroupCommand = new RelayCommand(DeletePermGroup, CanDeleteGroup);
        AddOfferPackageCommand = new RelayCommand(AddOfferPackage);
        SaveOfferPackageCommand = new RelayCommand(SaveOfferPackage, CanSaveOfferPackage);
        DeleteOfferPackageCommand = new RelayCommand(DeleteOfferPackage, CanDeleteOfferPackage);
        AssignOfferToAllMembersCommand = new RelayCommand(
            OnAssignOfferToAll, CanAssignOfferToAll);
        UnassignOfferFromAllMembersCommand = new RelayCommand(
            OnUnassignOfferFromAll, CanDeleteOfferPackage);
        AddNewsCommand = new RelayCommand(OnAddNews);
        SaveNewsCommand = new RelayCommand(OnSaveNews, CanModifyNews);
        DeleteNewsCommand = new RelayCommand(OnDeleteNews, CanDeleteNews);
        ToggleNewsActiveCommand = new RelayCommand(OnToggleNews);
        BackupNowCommand = new RelayCommand(OnBackupNow);
        OpenBackupsFolderCommand = new RelayCommand(OnOpenBackupFolder);
        // A non-empty string parameter is copied as it is. Otherwise the local hardware id is
        // fetched, and nothing is copied if that id is empty.
        CopyHardwareIdCommand = new RelayCommand(o =>
        {
            var hwid = o is string s && !string.IsNullOrEmpty(s) ? s : HardwareIdService.GetId();
            if (!string.IsNullOrEmpty(hwid))
                Clipboard.SetText(hwid);
        });
        RestoreBackupCommand = new RelayCommand(OnRestoreBackup, CanRestoreBackup);
        DeleteBackupCommand = new RelayCommand(OnDeleteBackup, CanDeleteBackup);
        DeleteSelectedBackupsCommand = new RelayCommand(OnDeleteSelectedBackups);
        RefreshBackupsCommand = new RelayCommand(OnRefreshBackupsList);
        // This command is disabled only while PanelScope equals "missing".
        SaveAdminDeviceCommand = new RelayCommand(OnSaveAdminDevicePcs, _ => PanelScope != "missing");
        DeleteAdminDeviceCommand = new RelayCommand(OnRemoveAdminDevice, CanRemoveAdminDevice);
        RefreshAdminDevicesCommand = new RelayCommand(OnRefreshAdminDevices);
        AddMilestoneCommand = new RelayCommand(OnAddMilestone);
        SaveMilestoneCommand = new RelayCommand(OnSaveMilestone, CanModifyMilestone);
        DeleteMilestoneCommand = new RelayCommand(OnDeleteMilestone, CanDeleteMilestone);
        AddSecurityProfileCommand = new RelayCommand(OnAddSecurityProfile);
        SaveSecurityProfileCommand = new RelayCommand(OnSaveSecurityProfile, CanModifySecurityProfile);
        DeleteSecurityProfileCommand = new RelayCommand(OnDeleteSecurityProfile, CanDeleteSecurityProfile);
        AddCustomKillCommand = new RelayCommand(OnAddCustomKill);
        RemoveCustomKillCommand = new RelayCommand(OnRemoveCustomKill, CanRemoveCustomKill);
        AddWebsiteBlockCommand = new RelayCommand(OnAddWebsiteBlock);
        RemoveWebsiteBlockCommand = new RelayCommand(OnRemoveWebsiteBlock, CanRemoveWebsiteBlock);
        AddLogoutAllowedAppCommand = new RelayCommand(OnAddLogoutAllowedApp);
        RemoveLogoutAllowedAppCommand = new RelayCommand(OnRemoveLogoutAllowedApp, CanRemoveLogoutAllowedApp);
        AddPersonalFileCommand = new RelayCommand(AddPersonalFile);
        EditPersonalFileCommand = new RelayCommand(EditPersonalFile, CanEditPersonalFile);
        DeletePersonalFileCommand = new RelayCommand(DeletePersonalFile, CanDeletePersonalFile);
        SetPufDirectoryCommand = new RelayCommand(SetPufDirectory);
        AddPricingProfileCommand = new RelayCommand(AddPricingProfile);
        SavePricingProfileCommand = new RelayCommand(SavePricingProfile);
        DeletePricingProfileCommand = new RelayCommand(DeletePricingProfile, CanDeletePricingProfile);
        AddPpTimeRuleCommand = new RelayCommand(AddPpTimeRule);
        RemovePpTimeRuleCommand = new RelayCommand(RemovePpTimeRule);
        AddDailyCapCommand = new RelayCommand(AddDailyCap);
        SaveDailyCapCommand = new RelayCommand(SaveDailyCap);
        DeleteDailyCapCommand = new RelayCommand(DeleteDailyCap, CanDeleteDailyCap);
        RunCalcCommand = new RelayCommand(RunCalc);
        RunCleanupCommand = new RelayCommand(RunCleanup);
    }
}
