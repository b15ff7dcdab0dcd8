/*
 * Partial view-model code that drives the server's lifecycle, staff login, the device list and the
 * device-type, offer and news editor forms, while bridging background service events onto the UI
 * thread. TCP, reminder and licence callbacks go through OnUi, which marshals log entries,
 * computer updates and stock refreshes onto the dispatcher. StartServer requires a valid licence
 * and then starts the TCP server, the optional UDP broadcaster and the background services, and
 * StopServer stops them again. Device order is kept in a JSON file of computer ids under the
 * roaming application data folder, and it is saved after each manual move and applied again on
 * load.
 */
using Rennetor.Server.Data;
using Rennetor.Server.Services;
using Rennetor.Shared.Models;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace Rennetor.Server.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Picker entries for device-type resolutions, with "None" first; AddDeviceTypeExecute splits
    /// each entry on the '×' character, so any new entry must use that exact separator.
    /// </summary>
    public static readonly string[] StandardResolutions = new[]
    {
        "None",
        "640×480", "800×600", "1024×768", "1280×960", "1400×1050", "1600×1200", "1920×1440",
        "1280×720", "1366×768", "1600×900", "1920×1080",
        "2560×1080", "2560×1440", "3440×1440",
        "3840×2160", "5120×2880", "7680×4320"
    };

    /// <summary>
    /// Picker entries for refresh rates; AddDeviceTypeExecute strips the " Hz" suffix before
    /// parsing, so "None" ends up as 0.
    /// </summary>
    public static readonly string[] StandardRefreshRates = new[]
    {
        "None", "60 Hz", "75 Hz", "80 Hz", "100 Hz", "120 Hz", "140 Hz", "144 Hz",
        "165 Hz", "180 Hz", "200 Hz", "220 Hz", "240 Hz", "300 Hz", "360 Hz"
    };

    /// <summary>
    /// Static placeholder entry with id -1 shared by every instance of the view model.
    /// </summary>
    private static readonly Rennetor.Shared.Models.ProductGroup _noParentGroup = new()
        { Id = -1, Name = "(No Parent)" };
    /// <summary>
    /// Static placeholder entry with id 0, shared in the same way.
    /// </summary>
    private static readonly Rennetor.Shared.Models.ProductGroup _uncategorizedGroup = new()
        { Id = 0, Name = "Uncategorized" };

    /// <summary>
    /// Static and settable only inside this class, so every instance reads the same language code.
    /// </summary>
    public static string CurrentLanguageCode { get; private set; } = "en";
    public static string CurrentCurrencyCode { get; private set; } = "IRT";

    /// <summary>
    /// Hex colour strings exposed read-only through AccentPalette, so callers cannot replace its
    /// entries.
    /// </summary>
    private static readonly string[] _accentPalette = new[]
        { "#7C5CFF", "#2BE08B", "#27C2E0", "#E26DFF", "#FFB02E" };
    /// <summary>The colours the Appearance tab's accent buttons offer to SelectPrimary/SecondaryAccentCommand.</summary>
    public static IReadOnlyList<string> AccentPalette => _accentPalette;

    // ── App Categories ────────────────────────────────────────────────────────
    public static readonly AppCategory NoParentCategory = new() { Id = -1, Name = "— No Category (Main) —" };

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so property setters can call this
    /// with no argument.
    /// </summary>
    private void OnChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        
    /// <summary>
    /// Any change to the limited-devices collection only tells bindings to re-read
    /// LicenseDevicesDisplay.
    /// </summary>
    private void OnLimitedDevicesChanged(object? s, NotifyCollectionChangedEventArgs e) => OnChanged(nameof(LicenseDevicesDisplay));

    // ── Events ────────────────────────────────────────────────────────────────
    private void HandleTcpLog(string msg)          => OnUi(() => { AddLog(msg);       RefreshStats(); });
    /// <summary>
    /// The update and the stats refresh run together in a single dispatcher call, so the stats
    /// always reflect the updated computer.
    /// </summary>
    private void HandleTcpComputerChanged(Computer c) => OnUi(() => { UpdateComputer(c); RefreshStats(); });
    private void HandleTcpProductReload(int id)      => OnUi(() => RefreshProductStock(id));
    /// <summary>
    /// Dispatcher.Invoke is synchronous, so the log line is written before the admins are notified.
    /// The notification itself runs on the reminder's calling thread.
    /// </summary>
    private void HandleReminderBookingReady(Booking b)
    {
        OnUi(() => {
            AddLog($"⚠ Booking Soon: {b.CustomerName} PC-{b.ComputerNumber:D2} Time {b.StartTime:HH:mm}");
        });
        _tcpServer.NotifyAdminsBookingReminder(b);
    }

    /// <summary>
    /// Forwards the warning straight to the client with that number, without logging or touching
    /// the UI.
    /// </summary>
    private void HandleReminderBookingReady3(int num, Booking b, bool inProgress)
    {
        _tcpServer.SendBookingWarningToClient(num, b, inProgress);
    }
    /// <summary>
    /// Logs the warning and shows a tray balloon. The balloon is skipped if the current application
    /// is not an App.
    /// </summary>
    private void HandleLicenseWarning(string msg) => OnUi(() => { AddLog("⚠ " + msg); (Application.Current as App)?.ShowBalloon("Rennetor License", msg); });

    // ── Auth ──────────────────────────────────────────────────────────────────
    private void LoginExecute(object? _)
    {
        // Clears any error from an earlier attempt so that a success leaves no stale message
        // behind.
        AuthError = "";
        if (string.IsNullOrWhiteSpace(AuthUsername) || string.IsNullOrWhiteSpace(AuthPassword))
        { AuthError = "Enter username and password."; return; }
        var emp = _db.ValidateEmployee(AuthUsername, AuthPassword);
        if (emp == null) { AuthError = "Invalid credentials."; return; }
        // Apply group permissions if employee belongs to a group
        if (emp.GroupId.HasValue)
        {
            // If the employee's group is in the group list, its permission string replaces the
            // employee's own. If no group matches, the employee keeps their own permissions.
            var grp = _db.GetEmployeeGroups().FirstOrDefault(g => g.Id == emp.GroupId);
            if (grp != null) { emp.Permissions = grp.Permissions; }
        }
        // CurrentEmployee is set before the command is re-queried, so CanExecute sees the new
        // user.
        CurrentEmployee = emp;
        AddEmployeeCommand?.RaiseCanExecuteChanged();
        IsAuthenticated = true;
        // The password is wiped once login succeeds; on failure it is kept so the user can correct
        // it.
        AuthPassword = "";
        AuthError    = "";
        AddLog($"[Auth] '{emp.Username}' — FullAccess={emp.IsFullAccess}, GroupId={emp.GroupId?.ToString() ?? "none"}, Permissions='{emp.Permissions}'");
    }

    /// <summary>
    /// Adapts the parameterless Lock to the command delegate signature.
    /// </summary>
    private void Lock_Executed(object? _) => Lock();

    /// <summary>
    /// Reorders in place with Move instead of rebuilding the list. At step i the computer with the
    /// i-th lowest Number is moved to index i, so positions 0 to i-1 are already final.
    /// </summary>
    private void SortComputersByNumber()
    {
        var sorted = Computers.OrderBy(c => c.Number).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            int idx = Computers.IndexOf(sorted[i]);
            if (idx != i) Computers.Move(idx, i);
        }
    }

    // ── Server ────────────────────────────────────────────────────────────────
    private void StartServer(object? _)
    {
        // Enforce license before any network access
        if (_license.Status != Rennetor.Shared.Licensing.LicenseStatus.Valid)
        {
            DarkMessageBox.Show("A valid license is required to start the server.",
                "License Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }        
        try
        {
            _tcpServer.Start(Port);
            if(EnableBroadcast) _udp.Start(Port);
            // If the setting is missing the default is "60". A value that does not parse leaves
            // reminderMin at 0.
            _ = int.TryParse(_db.GetSetting("BookingWarningMinutes", "60"), out int reminderMin);
            // Only start booking reminders if the client-side setting is enabled
            _bookingReminder.Start(ClientBookingReminder ? reminderMin : 0);
            _trafficTracker.Start();
            _autoShutdown.Start();
            _backupService.Start();
            // Start may have taken a catch-up backup, so the list and the last-backup time follow it.
            RefreshBackupsList();
            // IsRunning and the status text are set only after every Start call returns. If any
            // Start throws, the catch shows the message and the server stays marked as stopped.
            IsRunning  = true;
            StatusText = $"Running on Port {Port}";
        }
        catch (Exception ex) { DarkMessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.None); }
    }
    /// <summary>
    /// Also checks the licence, so the Start command is disabled rather than showing the licence
    /// dialog.
    /// </summary>
    private bool CanStart(object? _) => !IsRunning && _license.Status == Rennetor.Shared.Licensing.LicenseStatus.Valid;

    private void StopServer_Executed(object? _) => StopServer();
    private bool CanStop(object? _) => IsRunning;
    private void StopServer()
    {
        // Stops the TCP server, UDP broadcaster, booking reminder, traffic tracker, auto-shutdown
        // and backup service, in that order.
        _tcpServer.Stop(); _udp.Stop(); _bookingReminder.Stop(); _trafficTracker.Stop(); _autoShutdown.Stop(); _backupService.Stop();
        IsRunning = false; StatusText = "Server Stopped";
    }

    private void RefreshBackupsList()
    {
        // Rebuilds the collection from the backup service's current listing, then raises a change
        // for the last-backup display, which depends on that listing.
        Backups.Clear();
        foreach (var b in _backupService.ListBackups()) Backups.Add(b);
        OnChanged(nameof(LastBackupAtDisplay));
    }

    /// <summary>
    /// Newest entries go to index 0. Once the 301st entry is inserted, the one at index 300 (the
    /// oldest) is removed, so the log holds at most 300 lines.
    /// </summary>
    private void AddLog(string msg) { LogEntries.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {msg}"); if (LogEntries.Count > 300) LogEntries.RemoveAt(300); }
    /// <summary>
    /// Runs the action synchronously on the UI dispatcher. If there is no current Application, the
    /// action does not run.
    /// </summary>
    private static void OnUi(Action a) => Application.Current?.Dispatcher.Invoke(a);
    /// <summary>
    /// Encrypts the text with DPAPI at machine scope and tags it with a "DPAPI:" prefix; empty
    /// input gives "". If encryption throws, the text is returned unchanged without the prefix.
    /// </summary>
    private static string ProtectPassword(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext)) return "";
        try
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(plaintext);
            var enc = System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
            return "DPAPI:" + Convert.ToBase64String(enc);
        }
        catch { return plaintext; }
    }
    /// <summary>
    /// Text without the "DPAPI:" prefix is returned as stored. Prefixed text is base64-decoded from
    /// index 6 on and decrypted. A decode or decrypt failure gives "".
    /// </summary>
    private static string UnprotectPassword(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return "";
        if (!stored.StartsWith("DPAPI:", StringComparison.Ordinal)) return stored;
        try
        {
            var enc = Convert.FromBase64String(stored[6..]);
            var dec = System.Security.Cryptography.ProtectedData.Unprotect(enc, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
            return System.Text.Encoding.UTF8.GetString(dec);
        }
        catch { return ""; }
    }

    /// <summary>
    /// JSON array of computer ids in display order, written by SaveDeviceOrder and read by
    /// LoadDeviceOrder.
    /// </summary>
    private static readonly string _deviceOrderPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Rennetor", "device_order.json");

    private void LoadDeviceOrder()
    {
        try
        {
            if (!File.Exists(_deviceOrderPath)) return;
            var ids = Newtonsoft.Json.JsonConvert.DeserializeObject<List<int>>(File.ReadAllText(_deviceOrderPath));
            if (ids == null || ids.Count == 0) return;
            // Pairs each saved id with its position and keeps only ids that match a current
            // computer. For example, saved [7,3,9] with computers {3,5,7} gives [7,3], and
            // unmatched computer 5 is then appended after them.
            var ordered = ids.Select((id, idx) => (id, idx)).Join(Computers, x => x.id, c => c.Id, (x, c) => (c, x.idx)).OrderBy(x => x.idx).Select(x => x.c).ToList();
            ordered.AddRange(Computers.Where(c => !ids.Contains(c.Id)));
            // Moves each computer into its saved position in turn. The IndexOf check skips any
            // entry no longer found in the collection.
            for (int i = 0; i < ordered.Count && i < Computers.Count; i++)
            {
                int cur = Computers.IndexOf(ordered[i]);
                if (cur >= 0 && cur != i) Computers.Move(cur, i);
            }
        }
        catch { }
    }

    /// <summary>
    /// Stores the current order as a plain list of Computer.Id values. Any I/O or serialisation
    /// error is swallowed, so a failed save leaves the previous file as it was.
    /// </summary>
    public void SaveDeviceOrder()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_deviceOrderPath)!);
            File.WriteAllText(_deviceOrderPath, Newtonsoft.Json.JsonConvert.SerializeObject(Computers.Select(c => c.Id).ToList()));
        }
        catch { }
    }

    /// <summary>
    /// Out-of-range indices and no-op moves return without saving; every real move is persisted at
    /// once.
    /// </summary>
    public void MoveComputer(int fromIndex, int toIndex)
    {
        if (fromIndex < 0 || toIndex < 0 || fromIndex >= Computers.Count || toIndex >= Computers.Count || fromIndex == toIndex) return;
        Computers.Move(fromIndex, toIndex);
        SaveDeviceOrder();
    }

    bool BuildOfferPackageFromForm(out OfferPackage? op, out string error)
    {
        op = null; error = "";
        if (string.IsNullOrWhiteSpace(NewOpName)) { error = "Name is required."; return false; }
        decimal price, valAmount, valPercent;
        // BonusCharge needs a positive amount. Every other type needs a percentage greater than 0
        // and at most 100, so 0.5 passes the check despite the "1–100" text.
        if (NewOpType == OfferType.BonusCharge)
        {
            if (!decimal.TryParse(NewOpAmount, out decimal a) || a <= 0) { error = "Enter valid bonus amount."; return false; }
        }
        else
        {
            if (!decimal.TryParse(NewOpPercent, out decimal p) || p <= 0 || p > 100) { error = "Enter valid percentage (1–100)."; return false; }
        }
        if (NewOpType == OfferType.Cashback && !NewOpAppliesToSessions && !NewOpAppliesToProducts)
        {
            error = "Cashback offer must have at least one of Sessions or Products checked."; return false;
        }
        if (NewOpType == OfferType.Cashback && !NewOpCbBonusAppliesToSessions && !NewOpCbBonusAppliesToProducts)
        {
            error = "Cashback offer must have at least one bonus target checked (Bonus→Sessions or Bonus→Products)."
; return false;
        }
        // These parses fall back to 0 on bad input without reporting an error. Priority 0 or
        // below, including unparsable text, becomes 50.
        decimal.TryParse(NewOpPrice, out price);
        int.TryParse(NewOpPriority, out int priority);
        if (priority <= 0) priority = 50;
        int.TryParse(NewOpMaxSold, out int mxSold);
        int.TryParse(NewOpMaxDays, out int mxDays);
        decimal.TryParse(NewOpMaxCover, out decimal mxCover);
        // The amount and percentage fields are both stored whatever the type, so the one that is
        // not validated may be 0 or an unchecked value.
        decimal.TryParse(NewOpAmount, out valAmount);
        decimal.TryParse(NewOpPercent, out valPercent);

        op = new OfferPackage
        {
            Name = NewOpName.Trim(),
            Description = NewOpDesc.Trim(),
            Type = NewOpType,
            AmountValue = valAmount,
            PercentValue = valPercent,
            AppliesToSessions = NewOpAppliesToSessions,
            AppliesToProducts = NewOpAppliesToProducts,
            CashbackBonusAppliesToSessions = NewOpCbBonusAppliesToSessions,
            CashbackBonusAppliesToProducts = NewOpCbBonusAppliesToProducts,
            IsStackable = NewOpStackable,
            Priority = priority,
            MaxSoldCount = mxSold,
            MaxDays = mxDays,
            MaxCoverAmount = mxCover,
            AllowDynamicStartDate = NewOpDynStart,
            AllowDynamicEndDate = NewOpDynEnd,
            AvailableFrom = string.IsNullOrWhiteSpace(NewOpAvailFrom) ? null : NewOpAvailFrom.Trim(),
            AvailableTo = string.IsNullOrWhiteSpace(NewOpAvailTo) ? null : NewOpAvailTo.Trim(),
            IsBirthdayOffer = NewOpIsBirthday,
            RecurringInterval = NewOpRecurring,
            AllowPayLater = NewOpAllowPayLater,
            Price = price,
            IsActive = NewOpActive,
            DeviceTypeRestriction = NewOpDeviceTypeRestriction
        };

        return true;
    }

    /// <summary>
    /// Resets the form to the defaults that BuildOfferPackageFromForm expects: BonusCharge, active,
    /// sessions only, priority "50" and zero limits. It then re-syncs the device-type selections
    /// with the cleared restriction.
    /// </summary>
    void ClearOfferPackageForm()
    {
        NewOpName = ""; NewOpDesc = ""; NewOpPrice = "";
        NewOpAmount = ""; NewOpPercent = ""; NewOpType = OfferType.BonusCharge;
        NewOpRecurring = RecurringInterval.None;
        NewOpActive = true; NewOpAllowPayLater = false;
        NewOpAppliesToSessions = true; NewOpAppliesToProducts = false;
        NewOpCbBonusAppliesToSessions = true; NewOpCbBonusAppliesToProducts = false;
        NewOpStackable = false; NewOpIsBirthday = false;
        NewOpDynStart = false; NewOpDynEnd = false;
        NewOpPriority = "50"; NewOpMaxSold = "0"; NewOpMaxDays = "0"; NewOpMaxCover = "0";
        NewOpAvailFrom = ""; NewOpAvailTo = ""; NewOpDeviceTypeRestriction = "";
        RefreshOpDeviceTypeSelections();
    }

    bool BuildNewsFromForm(out NewsItem? item, out string error)
    {
        item = null; error = "";
        if (string.IsNullOrWhiteSpace(NewTitle)) { error = "Title is required."; return false; }
        string? expiresAt = null;
        if (!string.IsNullOrWhiteSpace(NewExpiresAt))
        {
            if (!DateTime.TryParse(NewExpiresAt, out var ed))
            { error = "Invalid expiry date."; return false; }
            // Expiry becomes the last tick of the entered day (23:59:59.9999999), written in
            // round-trip "o" format, so the item stays valid through that whole day.
            expiresAt = ed.Date.AddDays(1).AddTicks(-1).ToString("o");
        }
        item = new NewsItem { Title = NewTitle.Trim(), Body = NewBody.Trim(), IsActive = NewIsActive, ExpiresAt = expiresAt };
        return true;
    }

    void ClearNewsForm()
    {
        NewTitle = ""; NewBody = ""; NewIsActive = true; NewExpiresAt = null;
    }

    // ── Device Types ──────────────────────────────────────────────────────────
    private void AddDeviceTypeExecute(object? _)
    {
        if (string.IsNullOrWhiteSpace(NewDeviceTypeName)) return;
        // A minimum below 1 or unparsable becomes 1. A maximum below the minimum is raised to it,
        // so blank fields give 1 and 1.
        _ = int.TryParse(NewDeviceTypeMinPlayers, out int minP); if (minP < 1) minP = 1;
        _ = int.TryParse(NewDeviceTypeMaxPlayers, out int maxP); if (maxP < minP) maxP = minP;
        int resW = 0, resH = 0;
        // "1920×1080" splits into width 1920 and height 1080. "None" or null gives one part, so
        // both stay 0.
        var resParts = (NewDeviceTypeResolution ?? "None").Split('×');
        if (resParts.Length == 2) { int.TryParse(resParts[0], out resW); int.TryParse(resParts[1], out resH); }
        int.TryParse((NewDeviceTypeRefreshRate ?? "None").Replace(" Hz", "").Trim(), out int hz);
        // New types get the highest existing DeviceTypeInt and SortOrder plus one. When the list
        // is empty they start at 4 and 0.
        int nextDtInt = DeviceTypeDefinitions.Count > 0 ? DeviceTypeDefinitions.Max(d => d.DeviceTypeInt) + 1 : 4;
        int nextSort = DeviceTypeDefinitions.Count > 0 ? DeviceTypeDefinitions.Max(d => d.SortOrder) + 1 : 0;
        var dt = new DeviceTypeDefinition
        {
            Name = NewDeviceTypeName, HasClient = NewDeviceTypeHasClient,
            BadgeColor = "#1A1730", TextColor = "#6E8BFF",
            MinPlayers = minP, MaxPlayers = maxP,
            ResolutionWidth = resW, ResolutionHeight = resH, RefreshRate = hz,
            DeviceTypeInt = nextDtInt, SortOrder = nextSort,
        };
        // Profile references are resolved after the database insert, matching on whatever profile
        // ids the new definition carries.
        dt.Id = _db.AddDeviceType(dt);
        dt.SecurityProfileRef = SecurityProfiles.FirstOrDefault(s => s.Id == dt.SecurityProfileId);
        dt.PricingProfileRef = PricingProfiles.FirstOrDefault(p => p.Id == dt.PricingProfileId);
        DeviceTypeDefinitions.Add(dt);
        // Add to Edit Devices capability multi-select
        EditCapDeviceTypes.Add(new CapDeviceTypeItem { Id = dt.Id, Name = dt.Name });
        NewDeviceTypeName = "";
        NewDeviceTypeMinPlayers = "1";
        NewDeviceTypeMaxPlayers = "1";
        NewDeviceTypeResolution = "None";
        NewDeviceTypeRefreshRate = "None";
        AddLog($"Device type '{dt.Name}' added");
    }

    private void DeleteDeviceTypeExecute(object? _)
    {
        // A null selection falls into this branch too, and so shows the built-in message.
        if (SelectedDeviceTypeDef == null || SelectedDeviceTypeDef.IsBuiltIn)
        { DarkMessageBox.Show("Built-in device types cannot be deleted.", "Delete", MessageBoxButton.OK, MessageBoxImage.None); return; }
        // Block deletion if any computer is still assigned to this device type
        int inUse = _db.CountComputersForDeviceType(SelectedDeviceTypeDef.DeviceTypeInt);
        if (inUse > 0)
        {
            // The count comes from the database, but the names come from the in-memory list, so
            // the name list may be empty even when inUse is positive.
            var names = Computers.Where(c => c.DeviceTypeIndex == SelectedDeviceTypeDef.DeviceTypeInt).Select(c => c.Name);
            DarkMessageBox.Show(
                $"Cannot delete '{SelectedDeviceTypeDef.Name}' — it is assigned to {inUse} device(s)" +
                (string.IsNullOrEmpty(string.Join(", ", names)) ? "" : $": {string.Join(", ", names)}") +
                ".\n\nReassign those devices first, then delete.",
                "Device Type In Use", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (DarkMessageBox.Show($"Delete device type '{SelectedDeviceTypeDef.Name}'?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes)
            return;
        _db.DeleteDeviceType(SelectedDeviceTypeDef.Id);
        // The name is captured before the removals so it can still be logged after the item is
        // gone.
        var name = SelectedDeviceTypeDef.Name;
        // Remove from EditCapDeviceTypes (Edit Devices multi-select)
        var capItem = EditCapDeviceTypes.FirstOrDefault(x => x.Id == SelectedDeviceTypeDef.Id);
        if (capItem != null) EditCapDeviceTypes.Remove(capItem);
        DeviceTypeDefinitions.Remove(SelectedDeviceTypeDef);
        AddLog($"Device type '{name}' deleted");
    }

    private void SaveDeviceTypesExecute(object? _)
    {
        // Save every device type and cascade rates
        foreach (var dt in DeviceTypeDefinitions)
        {
            _db.UpdateDeviceType(dt);
            // Push updated resolution to live clients of this device type
            if (dt.ResolutionWidth > 0 && dt.ResolutionHeight > 0)
            {
                // Only types with both dimensions set push a display mode. Each matching computer
                // gets a DISPLAYMODE command carrying width, height and refresh rate as JSON.
                var modeJson = System.Text.Json.JsonSerializer.Serialize(
                    new { width = dt.ResolutionWidth, height = dt.ResolutionHeight, refreshRate = dt.RefreshRate });
                foreach (var c in Computers.Where(c => (int)c.DeviceType == dt.DeviceTypeInt))
                    _tcpServer.SendCommandToClient(c.Number, "DISPLAYMODE::" + modeJson);
            }
            // Fire-and-forget: the returned task is discarded, so errors in pushing security
            // profiles are not seen here.
            _ = _tcpServer.PushSecurityProfileForDeviceTypeAsync(dt.DeviceTypeInt);
        }
        // Cascade: set each computer's rate from its device type definition
        _tcpServer.RefreshComputerRates();
        RefreshComputerRates();
        // Push updated computer list
        var remaining = Computers.Select(c => (c.Number, c.DeviceType, HasClient: DeviceTypeDefinitions.FirstOrDefault(d => d.DeviceTypeInt == (int)c.DeviceType)?.HasClient ?? true)).ToList();
        _tcpServer.RefreshComputerDeviceTypes(remaining);
        _ = _tcpServer.BroadcastComputerListAsync();
        AddLog("Device types saved and rates cascaded");
        DarkMessageBox.Show("Device types saved. Rates updated on all computers.", "Saved", MessageBoxButton.OK, MessageBoxImage.None);
    }

    /// <summary>
    /// Re-applies device-type rates without saving the definitions: first on the TCP server, then
    /// in the view model.
    /// </summary>
    private void RefreshRatesExecute(object? _)
    {
        _tcpServer.RefreshComputerRates();
        RefreshComputerRates();
        AddLog("Rates refreshed");
    }
}
