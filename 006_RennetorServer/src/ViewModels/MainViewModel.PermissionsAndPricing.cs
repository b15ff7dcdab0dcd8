/*
 * Builds the permission checklists for the employee and employee-group editors, ties the selected
 * group and the bulk "all granted" toggles to those checklists, moves an employee into a group,
 * and holds the form state for device types, pricing profiles and daily caps. Each permission item
 * gets the full key array of its own catalogue and a RefreshSiblings callback that re-raises
 * IsGranted on every item in that catalogue. Group items read and write through the EmployeeGroup
 * handed to them by SelectedPermGroup. The pricing editor pairs each optional section with an
 * enable flag whose setter zeroes or seeds that section's values, so the order in which flags and
 * values are assigned matters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Win32;
using Serilog;
using Serilog.Events;
using Rennetor.Shared.Models;
using Rennetor.Server.Services;

namespace Rennetor.Server.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged
{
    // ── Employee Permission Management ──────────────────────────────────────

    private void InitPermissionItems()
    {
        // Fills the employee-level catalogue: server keys first, then admin, then client. The
        // wiring loop at the end only reaches items already added, so every Add has to come before
        // it.
        ServerPermItems.Add(new PermissionItem("server:dashboard",       "Dashboard"));
        ServerPermItems.Add(new PermissionItem("server:devices",         "Devices"));
        ServerPermItems.Add(new PermissionItem("server:devicetypes",     "Device Types"));
        ServerPermItems.Add(new PermissionItem("server:products",        "Products"));
        ServerPermItems.Add(new PermissionItem("server:productcats",     "Product Categories"));
        ServerPermItems.Add(new PermissionItem("server:employees",       "Employees"));
        ServerPermItems.Add(new PermissionItem("server:usergroups",      "User Groups"));
        ServerPermItems.Add(new PermissionItem("server:apps",            "Apps"));
        ServerPermItems.Add(new PermissionItem("server:appcats",         "App Categories"));
        ServerPermItems.Add(new PermissionItem("server:settings",        "Settings"));
        ServerPermItems.Add(new PermissionItem("server:paymentmethods",  "Payment Methods"));
        ServerPermItems.Add(new PermissionItem("server:news",            "News"));
        ServerPermItems.Add(new PermissionItem("server:offers",          "Offer Packages"));
        ServerPermItems.Add(new PermissionItem("server:admindevices",    "Admin Devices"));
        ServerPermItems.Add(new PermissionItem("server:securityprofiles","Security Profiles"));
        ServerPermItems.Add(new PermissionItem("server:personalfiles",   "Personal Files"));
        ServerPermItems.Add(new PermissionItem("server:pricing",         "Device Pricing"));
        ServerPermItems.Add(new PermissionItem("server:employeegroups",  "Employee Groups"));
        ServerPermItems.Add(new PermissionItem("server:appearance",      "Appearance"));
        ServerPermItems.Add(new PermissionItem("server:clientsettings",  "Client Settings"));
        ServerPermItems.Add(new PermissionItem("server:financialsettings","Financial Settings"));
        ServerPermItems.Add(new PermissionItem("server:dbcleanup",        "DB Cleanup"));

        // The admin keys here are a smaller set than the group editor's admin list below. Keys
        // such as admin:changeusergroup or admin:screenshot have no checkbox in this catalogue.
        AdminPermItems.Add(new PermissionItem("admin:dashboard",       "Dashboard"));
        AdminPermItems.Add(new PermissionItem("admin:members",         "Members"));
        AdminPermItems.Add(new PermissionItem("admin:bookings",        "Bookings"));
        AdminPermItems.Add(new PermissionItem("admin:traffic",         "Statistics"));
        AdminPermItems.Add(new PermissionItem("admin:requests",        "Product Requests"));
        AdminPermItems.Add(new PermissionItem("admin:debts",           "Debts / Payments"));
        AdminPermItems.Add(new PermissionItem("admin:logs",            "Activity Logs"));
        AdminPermItems.Add(new PermissionItem("admin:reports",         "Reports"));
        AdminPermItems.Add(new PermissionItem("admin:editfinancial",   "Edit Financial"));
        AdminPermItems.Add(new PermissionItem("admin:exportactivitylogs", "Export Activity Logs"));
        AdminPermItems.Add(new PermissionItem("admin:exportusers",     "Export Users"));
        AdminPermItems.Add(new PermissionItem("admin:viewexpenses",    "Expenses"));
        AdminPermItems.Add(new PermissionItem("admin:submitexpenses",  "Submit Expenses"));
        AdminPermItems.Add(new PermissionItem("admin:editexpenses",    "Edit Expenses"));
        AdminPermItems.Add(new PermissionItem("admin:deleteexpenses",  "Void Expenses"));
        AdminPermItems.Add(new PermissionItem("admin:settings",        "Settings"));

        // Only the client items carry a Tooltip in this catalogue. The first key's tooltip states
        // that the other client actions depend on it.
        ClientPermItems.Add(new PermissionItem("client:secretpanel", "Secret Panel (Alt+F6)") { Tooltip = "Allows this employee to open the hidden employee panel (Alt+F6) on any client PC. Without it, none of the client actions below are reachable." });
        ClientPermItems.Add(new PermissionItem("client:power",       "Power (shutdown/restart/logout)") { Tooltip = "Shows the Power buttons — Shutdown, Restart, and Logout Windows — in the client employee panel's System tab." });
        ClientPermItems.Add(new PermissionItem("client:taskmgr",     "Open Task Manager") { Tooltip = "Shows the Open Task Manager button in the client employee panel's System tab." });
        ClientPermItems.Add(new PermissionItem("client:adminmode",   "Admin Mode toggle") { Tooltip = "Shows the Admin Mode toggle (Alt+F6) that pauses the client for maintenance without ending the session." });
        ClientPermItems.Add(new PermissionItem("client:resetconfig", "Reset Config & Restart") { Tooltip = "Shows the Reset Config & Restart button that clears the client's local config and restarts it." });
        ClientPermItems.Add(new PermissionItem("client:close",       "Close Client") { Tooltip = "Shows the Close Client button that exits the client application on the PC." });
        ClientPermItems.Add(new PermissionItem("client:session",     "Session management") { Tooltip = "Shows the Session tab: start guest postpaid/prepaid sessions, unlock members, and login members without a password." });
        ClientPermItems.Add(new PermissionItem("client:settings",    "Client settings") { Tooltip = "Shows the Settings tab: Windows autologin and other client-side settings." });

        // The array is taken once, after all three lists are full. An item added to any list later
        // is missing from every item's AllKeys and from nothing else, because AllPermItems is
        // re-read on each call.
        var allKeys = AllPermItems.Select(i => i.Key).ToArray();
        foreach (var item in AllPermItems)
        {
            // Every item shares the same array instance rather than a copy per item.
            item.AllKeys = allKeys;
            // Granting one item can change how other items should display. The callback therefore
            // re-raises IsGranted on the whole employee catalogue, so each bound checkbox re-reads
            // its state.
            item.RefreshSiblings = () =>
            {
                // AllPermItems is evaluated here at call time, so the loop walks the current
                // contents of the three collections.
                foreach (var i in AllPermItems) i.Notify(nameof(PermissionItem.IsGranted));
            };
        }
    }

    /// <summary>
    /// A lazy concatenation in the fixed order server, admin, client. Nothing is cached, and each
    /// enumeration reflects the collections as they are then.
    /// </summary>
    private IEnumerable<PermissionItem> AllPermItems =>
        ServerPermItems.Concat(AdminPermItems).Concat(ClientPermItems);

    /// <summary>
    /// Group-editor counterparts of the employee lists. Their items bind to whichever EmployeeGroup
    /// is selected instead of to an employee.
    /// </summary>
    public ObservableCollection<GroupPermissionItem> GrpServerPermItems { get; } = [];
    public ObservableCollection<GroupPermissionItem> GrpAdminPermItems  { get; } = [];
    public ObservableCollection<GroupPermissionItem> GrpClientPermItems { get; } = [];
    /// <summary>
    /// Only the server list is split into titled sections; the sections hold the same item objects
    /// as GrpServerPermItems.
    /// </summary>
    public ObservableCollection<PermGroupSection>    GrpServerSections { get; } = [];

    /// <summary>
    /// Same lazy server, admin, client concatenation as AllPermItems, but over the group catalogue.
    /// </summary>
    private IEnumerable<GroupPermissionItem> AllGrpPermItems =>
        GrpServerPermItems.Concat(GrpAdminPermItems).Concat(GrpClientPermItems);

    /// <summary>
    /// Fills the group catalogue, builds the server sections by position, then wires AllKeys and
    /// RefreshSiblings the same way as the employee catalogue. Its callback also re-raises the
    /// three section-wide totals.
    /// </summary>
    private void InitGroupPermissionItems()
    {
        // Locked items are skipped by both the getters and the setters of the GrpXxxAllGranted
        // totals, so a bulk toggle never touches this dashboard key.
        GrpServerPermItems.Add(new GroupPermissionItem("server:dashboard",       "Dashboard")            { IsLocked = true });
        GrpServerPermItems.Add(new GroupPermissionItem("server:devices",         "Devices"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:devicetypes",     "Device Types"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:securityprofiles","Security Profiles"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:personalfiles",   "Personal Files"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:usergroups",      "User Groups"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:apps",            "Apps"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:appcats",         "App Categories"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:news",            "News"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:appearance",      "Appearance"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:clientsettings",  "Client Settings"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:employees",       "Employees"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:employeegroups",  "Employee Groups"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:admindevices",    "Admin Devices"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:pricing",         "Device Pricing"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:products",            "Products"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:productcats",         "Product Categories"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:offers",          "Offer Packages"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:paymentmethods",  "Payment Methods"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:financialsettings","Financial Settings"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:dbcleanup",        "DB Cleanup"));
        GrpServerPermItems.Add(new GroupPermissionItem("server:settings",            "Settings"));

        // The sections slice GrpServerPermItems by index, so the list order above is load-bearing.
        // Inserting or moving an entry shifts every later section unless the Skip and Take counts
        // change too. Here Take(1) yields only position 0, the dashboard.
        GrpServerSections.Add(new PermGroupSection { Header = "Dashboard",             Items = GrpServerPermItems.Take(1).ToList() });
        // Skip(1).Take(9) covers positions 1 through 9, which runs from Devices to Client
        // Settings.
        GrpServerSections.Add(new PermGroupSection { Header = "Client Configurations", Items = GrpServerPermItems.Skip(1).Take(9).ToList() });
        // Skip(10).Take(3) covers positions 10 through 12: Employees, Employee Groups and Admin
        // Devices.
        GrpServerSections.Add(new PermGroupSection { Header = "Admin Configuration",    Items = GrpServerPermItems.Skip(10).Take(3).ToList() });
        // Skip(13).Take(7) covers positions 13 through 19.
        GrpServerSections.Add(new PermGroupSection { Header = "Financials",             Items = GrpServerPermItems.Skip(13).Take(7).ToList() });
        // Position 20, DB Cleanup. ToList copies the references at this moment, so an item
        // appended to GrpServerPermItems later joins no section.
        GrpServerSections.Add(new PermGroupSection { Header = "DB Cleanup",             Items = GrpServerPermItems.Skip(20).Take(1).ToList() });
        // Position 21, the last of the 22 server items.
        GrpServerSections.Add(new PermGroupSection { Header = "Settings",               Items = GrpServerPermItems.Skip(21).Take(1).ToList() });

        GrpAdminPermItems.Add(new GroupPermissionItem("admin:dashboard",       "Dashboard")            { IsLocked = true });
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:members",         "Members"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:bookings",        "Bookings"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:traffic",         "Statistics"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:requests",        "Product Requests"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:debts",           "Debts / Payments"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:logs",            "Activity Logs"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:reports",         "Reports"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:editfinancial",   "Edit Financial"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:exportactivitylogs", "Export Activity Logs"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:exportusers",     "Export Users"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:settings",        "Settings"));
        // These two keys carry the server: prefix but sit in the admin list. They are therefore
        // shown, and bulk-toggled by GrpAdminAllGranted, together with the admin items.
        GrpAdminPermItems.Add(new GroupPermissionItem("server:stockcontrol",   "Stock Control"));
        GrpAdminPermItems.Add(new GroupPermissionItem("server:adjuststock",    "Adjust Stock"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:changeusergroup", "Change Member User Group"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:screenshot",      "Get Screenshot"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:filetransfer",    "Send File"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:remoteaccess",    "Remote Desktop"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:resetpassword",   "Reset Password"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:clearnotes",      "Clear Notes"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:changeusername",  "Change Member Username"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:deletemember",    "Delete Member"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:changecreditlimit","Change Credit Limit"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:deletebooking",   "Delete Booking"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:lockcomputer",        "Mark as Locked"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:reservecomputer",     "Mark as Reserved"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:markoutoforder",      "Mark as Out of Order"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:setvolume",           "Set Volume"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:voicechat",           "Voice Chat"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:sendmessage",         "Send Message"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:disallowlogout",      "Disallow Logout") { Tooltip = "Allows using the dashboard's \"Disallow Logout\" context-menu item to hide the client's Logout button for a single running session. The override clears when that session ends, and the button reappears on the client if it loses connection to the server." });
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:transferdebt",        "Transfer Debt / Mark as Done"));
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:financials",          "View Member Total Spent") { Tooltip = "Shows the Total Spent column in the Admin Members grid." });
        // The key prefix is offers:, yet the item is still counted in the admin section's totals
        // because membership comes from the list, not the key.
        GrpAdminPermItems.Add(new GroupPermissionItem("offers:gift_approve",       "Approve Gift Requests") { Tooltip = "Shows the approve/reject controls for member gift requests in the Admin Product Requests tab." });
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:viewexpenses",    "Expenses") { Tooltip = "Shows the Admin Expenses tab, and includes operating-expense figures in generated financial reports. Without it the report omits expenses entirely." });
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:submitexpenses",  "Submit Expenses") { Tooltip = "Allows recording a new expense and copying last month's recurring expenses forward." });
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:editexpenses",    "Edit Expenses") { Tooltip = "Allows editing an existing expense and managing the expense category list." });
        GrpAdminPermItems.Add(new GroupPermissionItem("admin:deleteexpenses",  "Void Expenses") { Tooltip = "Allows voiding an expense. Voided expenses stay visible in the tab but are excluded from report totals — expenses are never permanently deleted." });

        GrpClientPermItems.Add(new GroupPermissionItem("client:secretpanel", "Secret Panel (Alt+F6)") { Tooltip = "Allows members of this group to open the hidden employee panel (Alt+F6) on any client PC. Without it, none of the client actions below are reachable." });
        GrpClientPermItems.Add(new GroupPermissionItem("client:power",       "Power (shutdown/restart/logout)") { Tooltip = "Shows the Power buttons — Shutdown, Restart, and Logout Windows — in the client employee panel's System tab." });
        GrpClientPermItems.Add(new GroupPermissionItem("client:taskmgr",     "Open Task Manager") { Tooltip = "Shows the Open Task Manager button in the client employee panel's System tab." });
        GrpClientPermItems.Add(new GroupPermissionItem("client:adminmode",   "Admin Mode toggle") { Tooltip = "Shows the Admin Mode toggle (Alt+F6) that pauses the client for maintenance without ending the session." });
        GrpClientPermItems.Add(new GroupPermissionItem("client:resetconfig", "Reset Config & Restart") { Tooltip = "Shows the Reset Config & Restart button that clears the client's local config and restarts it." });
        GrpClientPermItems.Add(new GroupPermissionItem("client:close",       "Close Client") { Tooltip = "Shows the Close Client button that exits the client application on the PC." });
        GrpClientPermItems.Add(new GroupPermissionItem("client:session",     "Session management") { Tooltip = "Shows the Session tab: start guest postpaid/prepaid sessions, unlock members, and login members without a password." });
        GrpClientPermItems.Add(new GroupPermissionItem("client:settings",    "Client settings") { Tooltip = "Shows the Settings tab: Windows autologin and other client-side settings." });

        // As with the employee catalogue, the key array is snapshotted after all three group lists
        // are populated.
        var allKeys = AllGrpPermItems.Select(i => i.Key).ToArray();
        foreach (var item in AllGrpPermItems)
        {
            item.AllKeys = allKeys;
            // Besides refreshing every checkbox, the callback re-raises the three section totals,
            // so the "select all" boxes follow individual changes.
            item.RefreshSiblings = () =>
            {
                foreach (var i in AllGrpPermItems) i.Notify(nameof(GroupPermissionItem.IsGranted));
                OnChanged(nameof(GrpServerAllGranted));
                OnChanged(nameof(GrpAdminAllGranted));
                OnChanged(nameof(GrpClientAllGranted));
            };
        }
    }

    /// <summary>
    /// Selecting a group repoints every group checkbox at it. A null value clears the selection and
    /// leaves HasSelectedPermGroup false.
    /// </summary>
    public EmployeeGroup? SelectedPermGroup
    {
        get => _selectedPermGroup;
        set
        {
            _selectedPermGroup = value;
            OnChanged();
            OnChanged(nameof(HasSelectedPermGroup));
            // Items must receive the new group before the totals below are re-raised, so that the
            // totals are read against the new group and not the old one.
            foreach (var item in AllGrpPermItems)
                item.Group = value;
            OnChanged(nameof(GrpServerAllGranted));
            OnChanged(nameof(GrpAdminAllGranted));
            OnChanged(nameof(GrpClientAllGranted));
            // The commands are null-conditional because this setter may run before they are
            // created.
            SavePermGroupCommand?.RaiseCanExecuteChanged();
            DeletePermGroupCommand?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Computed from the backing field, so it needs the explicit OnChanged raised in the
    /// SelectedPermGroup setter.
    /// </summary>
    public bool HasSelectedPermGroup => _selectedPermGroup != null;

    /// <summary>
    /// Getter: true when every unlocked server item is granted. All() on an empty sequence returns
    /// true, so a list holding only locked items reads as fully granted.
    /// </summary>
    public bool GrpServerAllGranted
    {
        get => GrpServerPermItems.Where(i => !i.IsLocked).All(i => i.IsGranted);
        set
        {
            // The setter raises no change of its own for this total. It is re-raised by the
            // RefreshSiblings callback and by selecting a group.
            foreach (var item in GrpServerPermItems.Where(i => !i.IsLocked))
                item.IsGranted = value;
        }
    }

    /// <summary>
    /// Same rule as GrpServerAllGranted, applied to the admin list, including the server: and
    /// offers: keys placed in it.
    /// </summary>
    public bool GrpAdminAllGranted
    {
        get => GrpAdminPermItems.Where(i => !i.IsLocked).All(i => i.IsGranted);
        set
        {
            foreach (var item in GrpAdminPermItems.Where(i => !i.IsLocked))
                item.IsGranted = value;
        }
    }

    /// <summary>
    /// Same rule again for the client list. None of the client items are locked, so all eight take
    /// part.
    /// </summary>
    public bool GrpClientAllGranted
    {
        get => GrpClientPermItems.Where(i => !i.IsLocked).All(i => i.IsGranted);
        set
        {
            foreach (var item in GrpClientPermItems.Where(i => !i.IsLocked))
                item.IsGranted = value;
        }
    }

    /// <summary>
    /// Form text for a new group's name, held here until a command reads it.
    /// </summary>
    public string NewGroupName
    {
        get => _newGroupName;
        set { _newGroupName = value; OnChanged(); }
    }

    /// <summary>
    /// Writes the membership locally and then to the database, refreshing the signed-in employee's
    /// own rights when they are the one moved.
    /// </summary>
    public void AssignEmployeeGroup(Employee emp, int? groupId)
    {
        // The permission editor's rule applies: no one moves their own record or one with more rights.
        if (!CanEditEmployee(emp)) return;
        // A null groupId means "no group". An id with no match in EmployeeGroups also yields null,
        // but emp.GroupId still receives the id.
        var grp = groupId.HasValue ? EmployeeGroups.FirstOrDefault(g => g.Id == groupId.Value) : null;
        // Example: groupId 4 names a group called "Cashiers", so GroupId becomes 4 and GroupName
        // becomes "Cashiers". With a null groupId, both are cleared, to null and to "".
        emp.GroupId   = groupId;
        emp.GroupName = grp?.Name ?? "";
        // The in-memory record is updated before the database call, so a failing call leaves the
        // screen already showing the new group.
        _db.AssignEmployeeToGroup(emp.Id, groupId);
        // Only when the edited record is the signed-in employee does their session take on the
        // group's permission string.
        if (_currentEmployee?.Id == emp.Id)
        {
            _currentEmployee.GroupId     = groupId;
            // Without a matching group, the session's permissions become an empty string.
            _currentEmployee.Permissions = grp?.Permissions ?? "";
            // Re-evaluates which tabs are shown, so losing or gaining rights takes effect
            // immediately without signing in again.
            NotifyTabVisibility();
        }
    }

    /// <summary>
    /// New device type form fields, each raising its own change when set.
    /// </summary>
    public string NewDeviceTypeName { get => _newDtName; set { _newDtName = value; OnChanged(); } }

    public bool NewDeviceTypeHasClient { get => _newDtHasClient; set { _newDtHasClient = value; OnChanged(); } }

    /// <summary>
    /// The player counts, resolution and refresh rate are kept as strings exactly as typed.
    /// </summary>
    public string NewDeviceTypeMinPlayers { get => _newDtMinPlayers; set { _newDtMinPlayers = value; OnChanged(); } }

    public string NewDeviceTypeMaxPlayers { get => _newDtMaxPlayers; set { _newDtMaxPlayers = value; OnChanged(); } }

    public string NewDeviceTypeResolution { get => _newDtResolution; set { _newDtResolution = value; OnChanged(); } }

    public string NewDeviceTypeRefreshRate { get => _newDtRefreshRate; set { _newDtRefreshRate = value; OnChanged(); } }

    /// <summary>
    /// A plain auto-property: changing it raises no PropertyChanged, so bindings are not told of
    /// the new value.
    /// </summary>
    public DeviceTypeDefinition? SelectedDeviceTypeDef { get; set; }

    // ── Pricing Profiles & Daily Caps ────────────────────────────────────────

    public ObservableCollection<PricingProfile> PricingProfiles { get; } = [];
    /// <summary>
    /// Holds the daily cap rules shown next to the pricing profiles.
    /// </summary>
    public ObservableCollection<DailyCapRule>   DailyCaps        { get; } = [];

    /// <summary>
    /// Selecting a profile, or null, loads it into the editor fields below and re-evaluates whether
    /// it can be deleted.
    /// </summary>
    public PricingProfile? SelectedPricingProfile
    {
        get => _selectedPricingProfile;
        set
        {
            _selectedPricingProfile = value;
            OnChanged();
            // Runs after OnChanged, so the selection is announced before the editor fields are
            // overwritten.
            LoadPricingProfileIntoEditor(value);
            DeletePricingProfileCommand?.RaiseCanExecuteChanged();
        }
    }

    public DailyCapRule? SelectedDailyCap
    {
        get => _selectedDailyCap;
        set
        {
            _selectedDailyCap = value;
            OnChanged();
            // Mirrors SelectedPricingProfile: the selected cap, or null, is pushed into the cap
            // editor.
            LoadDailyCapIntoEditor(value);
            DeleteDailyCapCommand?.RaiseCanExecuteChanged();
        }
    }

    // ── Pricing Profile Editor ───────────────────────────────────────────────

    private string  _editPpName = "";
    private decimal _editPpBaseRate;
    private int     _editPpBaseRateIncludedPlayers;
    private decimal _editPpExtraRate;
    private decimal _editPpStartFee;
    private decimal _editPpMinCost;
    private int     _editPpBillingBlock;
    private int     _editPpGracePeriod;
    private int     _editPpRoundingUnit;
    /// <summary>
    /// 3 is the direction the rounding flag treats as "off". Disabling rounding writes 3 back, and
    /// enabling it from 3 switches to 0.
    /// </summary>
    private int     _editPpRoundingDir = 3;
    private decimal _editPpCarryThreshold;
    private int     _editPpCarryDiscount;
    private bool    _editPpPrepaidBillUsedTime;
    private bool    _editPpExtraRateEnabled;
    private bool    _editPpStartFeeEnabled;
    private bool    _editPpGraceEnabled;
    private bool    _editPpMinCostEnabled;
    private bool    _editPpBillingBlockEnabled;
    private bool    _editPpRoundingEnabled;
    private bool    _editPpCarryInEnabled;
    private bool    _editPpTimeRulesEnabled;

    /// <summary>
    /// The name also feeds PpEditorTitle, so both changes are raised.
    /// </summary>
    public string  EditPpName               { get => _editPpName;               set { _editPpName = value;               OnChanged(); OnChanged(nameof(PpEditorTitle)); } }
    public decimal EditPpBaseRate           { get => _editPpBaseRate;           set { _editPpBaseRate = value;           OnChanged(); } }
    public int     EditPpBaseRateIncludedPlayers { get => _editPpBaseRateIncludedPlayers; set { _editPpBaseRateIncludedPlayers = value; OnChanged(); } }
    public decimal EditPpExtraRate          { get => _editPpExtraRate;          set { _editPpExtraRate = value;          OnChanged(); } }
    public decimal EditPpStartFee           { get => _editPpStartFee;           set { _editPpStartFee = value;           OnChanged(); } }
    public decimal EditPpMinCost            { get => _editPpMinCost;            set { _editPpMinCost = value;            OnChanged(); } }
    public int     EditPpBillingBlock       { get => _editPpBillingBlock;       set { _editPpBillingBlock = value;       OnChanged(); } }
    public int     EditPpGracePeriod        { get => _editPpGracePeriod;        set { _editPpGracePeriod = value;        OnChanged(); } }
    public int     EditPpRoundingUnit       { get => _editPpRoundingUnit;       set { _editPpRoundingUnit = value;       OnChanged(); } }
    public int     EditPpRoundingDir        { get => _editPpRoundingDir;        set { _editPpRoundingDir = value;        OnChanged(); } }
    public decimal EditPpCarryThreshold     { get => _editPpCarryThreshold;     set { _editPpCarryThreshold = value;     OnChanged(); } }
    public int     EditPpCarryDiscount      { get => _editPpCarryDiscount;      set { _editPpCarryDiscount = value;      OnChanged(); } }
    public bool    EditPpPrepaidBillUsedTime { get => _editPpPrepaidBillUsedTime; set { _editPpPrepaidBillUsedTime = value; OnChanged(); } }

    /// <summary>
    /// _editPpId being null marks an unsaved profile. Example: with an id set and name "Evening",
    /// the title reads "Edit: Evening".
    /// </summary>
    public string PpEditorTitle => _editPpId == null ? "New Profile" : $"Edit: {_editPpName}";

    /// <summary>
    /// Editable time rules for the profile in the editor.
    /// </summary>
    public ObservableCollection<PricingTimeRuleVm> EditPpTimeRules { get; } = [];

    // ── Section enable flags ──────────────────────────────────────────────────
    // Turning a section off clears its values.

    public bool EditPpExtraRateEnabled
    {
        // Turning this off routes through EditPpExtraRate, which raises its own change. Turning it
        // back on does not restore the old rate. Code that fills the editor must set a flag before
        // its value, because a false flag set afterwards zeroes the value.
        get => _editPpExtraRateEnabled;
        set { _editPpExtraRateEnabled = value; OnChanged(); if (!value) EditPpExtraRate = 0m; }
    }

    public bool EditPpStartFeeEnabled
    {
        get => _editPpStartFeeEnabled;
        // Off resets the start fee to 0, the same way.
        set { _editPpStartFeeEnabled = value; OnChanged(); if (!value) EditPpStartFee = 0m; }
    }

    public bool EditPpGraceEnabled
    {
        get => _editPpGraceEnabled;
        // Off resets the grace period to 0 minutes or units, whatever the field holds.
        set { _editPpGraceEnabled = value; OnChanged(); if (!value) EditPpGracePeriod = 0; }
    }

    public bool EditPpMinCostEnabled
    {
        get => _editPpMinCostEnabled;
        // Off resets the minimum cost to 0.
        set { _editPpMinCostEnabled = value; OnChanged(); if (!value) EditPpMinCost = 0m; }
    }

    public bool EditPpBillingBlockEnabled
    {
        get => _editPpBillingBlockEnabled;
        set
        {
            _editPpBillingBlockEnabled = value;
            OnChanged();
            // Enabling seeds a block of 10 only when none is set. A block already present, such as
            // 15 loaded from a profile, is kept. Disabling always resets the block to 0.
            if (value && EditPpBillingBlock == 0) EditPpBillingBlock = 10;
            else if (!value) EditPpBillingBlock = 0;
        }
    }

    public bool EditPpRoundingEnabled
    {
        get => _editPpRoundingEnabled;
        set
        {
            _editPpRoundingEnabled = value;
            OnChanged();
            // Enabling moves the direction off the 3 sentinel to 0 but keeps any other chosen
            // direction. Disabling clears the unit to 0 and puts the direction back to 3.
            if (value && EditPpRoundingDir == 3) EditPpRoundingDir = 0;
            else if (!value) { EditPpRoundingUnit = 0; EditPpRoundingDir = 3; }
        }
    }

    public bool EditPpCarryInEnabled
    {
        get => _editPpCarryInEnabled;
        // Off clears both carry-in values, the threshold to 0 and the discount to 0.
        set { _editPpCarryInEnabled = value; OnChanged(); if (!value) { EditPpCarryThreshold = 0m; EditPpCarryDiscount = 0; } }
    }

    public bool EditPpTimeRulesEnabled
    {
        get => _editPpTimeRulesEnabled;
        // Unlike the other flags, turning this off leaves EditPpTimeRules untouched.
        set { _editPpTimeRulesEnabled = value; OnChanged(); }
    }

    public string EditCapName
    {
        get => _editCapName;
        // The cap name also feeds CapEditorTitle, so that title is re-raised along with it.
        set { _editCapName = value; OnChanged(); OnChanged(nameof(CapEditorTitle)); }
    }
}
