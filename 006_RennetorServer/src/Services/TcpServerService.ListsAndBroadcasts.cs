/*
 * Answers admin requests for lists and member data, and pushes realtime updates to admins and to
 * client PCs. Most request handlers read their input from a JSON payload as a dynamic object,
 * query `_db`, and reply to the requester with `SendTo`. Each broadcast helper copies
 * `_adminClients` while holding `_adminLock`, then awaits one send per admin, in turn, outside the
 * lock. Member-specific pushes first find the member's active session, send to that seat with
 * `SendToPC`, and then call `NotifyAdmins` for it. Stock changes and stock reports write an
 * activity-log entry before the updated data goes out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Rennetor.Server.Data;
using Rennetor.Shared.Network;
using Rennetor.Shared.Models;
using Newtonsoft.Json;
using Serilog;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    /// <summary>Returns true if this admin is allowed to see the given pc — i.e. they have no
    /// allow-list set (sees all pcs) or the pc's number is in their allowed set.</summary>
    private bool IsAdminAllowed(ConnectedClient admin, int computerNumber) =>
        admin.ViewAllDevices || admin.AllowedComputers == null || admin.AllowedComputers.Contains(computerNumber);

    /// <summary>Reloads every connected admin's device allow-list from the DB (their
    /// device-group membership) and re-pushes them their filtered pc/product data. Needed because
    /// an admin's group membership can change while they're connected.</summary>
    public async Task RefreshAdminDeviceScopes()
    {
        // The list is copied under the lock because C# does not allow `await` inside a `lock`
        // block. The loop then walks a fixed copy, so admins that connect or disconnect during the
        // sends do not disturb it.
        List<ConnectedClient> snapshot;
        lock (_adminLock) snapshot = new List<ConnectedClient>(_adminClients);
        foreach (var admin in snapshot)
        {
            // An admin without an `AdminDeviceId` keeps the allow-list they already had, but is
            // still re-sent both lists below.
            if (!string.IsNullOrEmpty(admin.AdminDeviceId))
                admin.AllowedComputers = _db.GetAllowedComputers(admin.AdminDeviceId);
            // await, not fire-and-forget.
            await SendComputerList(admin);
            // `SendProductRequests` filters through `IsAdminAllowed`, so it has to run after
            // `AllowedComputers` has been reloaded for the new scope to apply.
            await SendProductRequests(admin);
        }
    }

    /// <summary>
    /// Sends the full member list only to the admin who asked for it; other admins get nothing.
    /// </summary>
    private async Task SendMemberList(ConnectedClient admin)
    {
        var members = _db.GetMembers();
        await SendTo(admin, NetworkMessage.Create(MessageType.MemberList, members));
    }

    private async Task HandleGetMember(ConnectedClient client, NetworkMessage msg)
    {
        // The payload is expected to carry a numeric `MemberId`, and the cast to int needs that
        // value to be present.
        dynamic data = JsonConvert.DeserializeObject(msg.Payload)!;
        int memberId = (int)data.MemberId;
        var member = _db.GetMemberWithOutstanding(memberId);
        // If there is no member with that id, no reply is sent at all, not even an error.
        if (member != null)
            await SendTo(client, NetworkMessage.Create(MessageType.MemberData, member));
    }

    private async Task HandleGetOrCreateGuestMember(ConnectedClient admin, NetworkMessage msg)
    {
        dynamic data = JsonConvert.DeserializeObject(msg.Payload)!;
        int computerNumber = (int)data.ComputerNumber;

        Computer? computer;
        // The computer lookup runs under `_computersLock`, the same lock that guards the computer
        // collection elsewhere in this class.
        lock (_computersLock) computer = Find(computerNumber);
        if (computer == null)
        {
            // Here the requester does get an explicit error, unlike `HandleGetMember`, which stays
            // silent when nothing is found.
            await SendError(admin, "Computer not found.");
            return;
        }

        // One GuestMember per seat / PC — GetOrCreate reuses the existing row for that seat.
        var member = _db.GetOrCreateGuestMember(computerNumber, computer.Name);
        // The member is read again so that outstanding amounts are included. If that read returns
        // null, the row from `GetOrCreate` is sent as it is.
        var fresh = _db.GetMemberWithOutstanding(member.Id) ?? member;
        await SendTo(admin, NetworkMessage.Create(MessageType.MemberData, fresh));
    }

    private async Task HandleAdjustProductStock(ConnectedClient admin, NetworkMessage msg)
    {
        dynamic data = JsonConvert.DeserializeObject(msg.Payload)!;
        int productId = (int)data.ProductId;
        int delta = (int)data.Delta;

        // The stock change is written before the log and the broadcast, so the stock read in
        // `BroadcastProductStockToAdminsAsync` already includes this delta.
        _db.AdjustProductStock(productId, delta);

        // Write an activity-log entry so stock changes are traceable.
        var employeeName = ResolveEmployeeName(admin.Employee?.Id);
        // The lookup skips inactive products, so an inactive one is logged by its id, e.g. "#42". A
        // delta of 5 gives "Cola: stock +5 by ..."; a delta of -3 already carries its minus sign.
        // A delta of 0 counts as "stock_added" and shows "+0".
        var productName = _db.GetProducts(activeOnly: true).FirstOrDefault(p => p.Id == productId)?.Name ?? $"#{productId}";
        // The log entry records the employee id, which may be null when the admin has no employee,
        // and the client's IP address.
        _db.AddLog(new ActivityLog
        {
            EmployeeId = admin.Employee?.Id,
            EmployeeName = employeeName,
            LogType = LogType.Product,
            Action = delta >= 0 ? "stock_added" : "stock_removed",
            Details = $"{productName}: stock {(delta >= 0 ? "+" : "")}{delta} by {employeeName}",
            IpAddress = admin.IpAddress,
        });

        // Admins receive only the product id and its new stock here, not the whole product list.
        await BroadcastProductStockToAdminsAsync(productId);
    }

    private async Task SendProductList(ConnectedClient client)
    {
        // Both active and inactive products are sent, the same set that
        // `BroadcastProductListToAdminsAsync` sends to admins.
        var products = _db.GetProducts(activeOnly: false);
        await SendTo(client, NetworkMessage.Create(MessageType.ProductList, products));
    }

    private async Task SendProductGroupList(ConnectedClient admin)
    {
        var groups = _db.GetProductGroups();
        await SendTo(admin, NetworkMessage.Create(MessageType.ProductGroupList, groups));
    }

    // ── Realtime admin-notify helpers ──────────────────────

    private async Task BroadcastMemberUpdateAsync(int memberId)
    {
        // The member is read once, and that same object goes to every admin. If the member no
        // longer exists, no admin is notified.
        var member = _db.GetMemberWithOutstanding(memberId);
        if (member == null) return;
        List<ConnectedClient> snapshot;
        lock (_adminLock) snapshot = new List<ConnectedClient>(_adminClients);
        foreach (var admin in snapshot)
            await SendTo(admin, NetworkMessage.Create(MessageType.MemberData, member));
    }

    private async Task BroadcastMemberAddedAsync(int memberId)
    {
        var member = _db.GetMemberWithOutstanding(memberId);
        if (member == null) return;
        List<ConnectedClient> snapshot;
        lock (_adminLock) snapshot = new List<ConnectedClient>(_adminClients);
        foreach (var admin in snapshot)
            await SendTo(admin, NetworkMessage.Create(MessageType.MemberAddedFull, member));
    }

    /// <summary>
    /// A deletion needs no database read; each admin receives only the id in a `MemberDeleted`
    /// message.
    /// </summary>
    private async Task BroadcastMemberDeletedAsync(int memberId)
    {
        List<ConnectedClient> snapshot;
        lock (_adminLock) snapshot = new List<ConnectedClient>(_adminClients);
        foreach (var admin in snapshot)
            await SendTo(admin, NetworkMessage.Create(MessageType.MemberDeleted, new { MemberId = memberId }));
    }

    /// <summary>Pushes the member-offer list for a memberId to the PC running that member's
    /// session, then notifies the admins about that PC.</summary>
    private async Task PushMemberOffersToClientPCAsync(int memberId)
    {
        var session = _sessionService.GetActiveSessionByMemberId(memberId);
        // A member with no active session gets no push, and the admins are not notified either.
        if (session == null) return;
        // The offer list is sent with `hideConsumed` set to false, so offers that have already
        // been consumed are included.
        SendToPC(session.Session.ComputerNumber, NetworkMessage.Create(MessageType.MemberOfferList,
            _db.GetMemberOffers(memberId, 0, hideConsumed: false)));
        await NotifyAdmins(session.Session.ComputerNumber);
    }

    /// <summary>
    /// Sends the member's new balance to the PC where the member is logged in, with the amount
    /// just added (negative when taken off), and re-budgets the member's running session from it.
    /// </summary>
    private async Task PushMemberBalanceToClientPCAsync(int memberId, decimal added = 0m)
    {
        var session = _sessionService.GetActiveSessionByMemberId(memberId);
        if (session == null) return;
        var member = _db.GetMemberById(memberId);
        if (member == null) return;
        int pcNumber = session.Session.ComputerNumber;

        // The time update goes out only when `UpdateMemberSessionBudget` reports success.
        if (_sessionService.UpdateMemberSessionBudget(session.Session.ComputerId, member.Balance))
        {
            // Elapsed time is counted from `TrueStart` and truncated to whole seconds, so 90.7
            // seconds is sent as 90.
            int seconds = (int)(DateTime.Now - session.TrueStart).TotalSeconds;
            SendToPC(pcNumber, NetworkMessage.Create(MessageType.TimeUpdate,
                new { RemainingSeconds = session.Session.TimeRemainingSeconds, SecondsElapsed = seconds }));
        }
        // The balance result is sent whenever both a session and a member exist, whether or not
        // the budget changed. With `added` at its default of 0, the client sees `Added` as 0.
        SendToPC(pcNumber, NetworkMessage.Create(MessageType.MemberBalanceResult,
            new { Balance = member.Balance, BonusBalance = member.BonusBalance, TimeBalance = member.TimeBalance, Added = added }));
        await NotifyAdmins(pcNumber);
    }

    private async Task BroadcastProductListToAdminsAsync()
    {
        List<ConnectedClient> snapshot;
        lock (_adminLock) snapshot = new List<ConnectedClient>(_adminClients);
        // Admin broadcasts include inactive products, while the app list sent to admins excludes
        // disabled apps.
        var products = _db.GetProducts(activeOnly: false);
        foreach (var admin in snapshot)
            await SendTo(admin, NetworkMessage.Create(MessageType.ProductList, products));
    }

    private async Task BroadcastProductStockToAdminsAsync(int productId)
    {
        // Stock is read once, before the loop, so every admin gets the same value even if it
        // changes during the sends.
        var newStock = _db.GetProductStock(productId);
        List<ConnectedClient> snapshot;
        lock (_adminLock) snapshot = new List<ConnectedClient>(_adminClients);
        var payload = new { ProductId = productId, NewStock = newStock };
        foreach (var admin in snapshot)
            await SendTo(admin, NetworkMessage.Create(MessageType.ProductStockUpdate, payload));
    }

    private async Task BroadcastProductGroupListToAdminsAsync()
    {
        List<ConnectedClient> snapshot;
        lock (_adminLock) snapshot = new List<ConnectedClient>(_adminClients);
        var groups = _db.GetProductGroups();
        foreach (var admin in snapshot)
            await SendTo(admin, NetworkMessage.Create(MessageType.ProductGroupList, groups));
    }

    private async Task BroadcastEmployeeListToAdminsAsync()
    {
        List<ConnectedClient> snapshot;
        lock (_adminLock) snapshot = new List<ConnectedClient>(_adminClients);
        var emps = _db.GetEmployees();
        foreach (var admin in snapshot)
            await SendTo(admin, NetworkMessage.Create(MessageType.EmployeeList, emps));
    }

    private async Task BroadcastUserGroupListToAdminsAsync()
    {
        List<ConnectedClient> snapshot;
        lock (_adminLock) snapshot = new List<ConnectedClient>(_adminClients);
        var groups = _db.GetUserGroups();
        foreach (var admin in snapshot)
            await SendTo(admin, NetworkMessage.Create(MessageType.UserGroupList, groups));
    }

    private async Task BroadcastOfferPackageListToAdminsAsync()
    {
        List<ConnectedClient> snapshot;
        lock (_adminLock) snapshot = new List<ConnectedClient>(_adminClients);
        var pkgs = _db.GetOfferPackages();
        foreach (var admin in snapshot)
            await SendTo(admin, NetworkMessage.Create(MessageType.OfferPackageList, pkgs));
    }

    private async Task BroadcastAppCategoryListToAdminsAsync()
    {
        List<ConnectedClient> snapshot;
        lock (_adminLock) snapshot = new List<ConnectedClient>(_adminClients);
        var cats = _db.GetAppCategories();
        foreach (var admin in snapshot)
            await SendTo(admin, NetworkMessage.Create(MessageType.AppCategoryList, cats));
    }

    private async Task BroadcastAppListToAdminsAsync()
    {
        List<ConnectedClient> snapshot;
        lock (_adminLock) snapshot = new List<ConnectedClient>(_adminClients);
        // Only enabled apps are sent, the same set as `SendAppList`.
        var apps = _db.GetApps(enabledOnly: true);
        foreach (var admin in snapshot)
            await SendTo(admin, NetworkMessage.Create(MessageType.AppList, apps));
    }

    private async Task SendStockReportHistory(ConnectedClient admin, NetworkMessage? msg = null)
    {
        // The default window runs from two days ago to one day ahead of the current local time.
        // For example, noon on the 10th gives noon on the 8th to noon on the 11th.
        var from = DateTime.Now.AddDays(-2);
        var to = DateTime.Now.AddDays(1);
        if (msg?.Payload != null)
        {
            // Any parse or cast failure keeps whatever has been set so far. If `From` converts but
            // `To` does not, `from` keeps the parsed value and `to` stays at its default.
            try
            {
                dynamic data = JsonConvert.DeserializeObject(msg.Payload)!;
                from = (DateTime)data.From;
                to = (DateTime)data.To;
            }
            catch { /* fall back to defaults */ }
        }
        // At most 5000 history entries are returned for the window.
        var history = _db.GetStockReportHistory(from, to, limit: 5000);
        await SendTo(admin, NetworkMessage.Create(MessageType.StockReportHistory, history));
    }

    private async Task HandleSubmitStockReport(ConnectedClient admin, NetworkMessage msg)
    {
        // The report arrives as a map from one int to another, and its entry count is what the log
        // reports as the number of products.
        var items = msg.GetPayload<Dictionary<int, int>>();
        var employeeName = ResolveEmployeeName(admin.Employee?.Id);
        // When the admin has no employee, 0 is passed as the employee id, while the log entry
        // below keeps a null `EmployeeId`.
        var discrepancies = _db.SubmitStockReport(items, admin.Employee?.Id ?? 0, employeeName);
        _db.AddLog(new ActivityLog
        {
            EmployeeId = admin.Employee?.Id,
            EmployeeName = employeeName,
            LogType = LogType.Product,
            Action = "stock_report_submitted",
            Details = $"Stock report submitted by {employeeName}: {items.Count} products, {discrepancies.Count} discrepancies",
            IpAddress = admin.IpAddress,
        });
        // The order of the sends: the discrepancies go to the submitter first, then every admin
        // gets the refreshed product list, and then the submitter gets the history for the default
        // window, since a null message is passed.
        await SendTo(admin, NetworkMessage.Create(MessageType.StockReportSubmitResult, discrepancies));
        await BroadcastProductListToAdminsAsync();
        await SendStockReportHistory(admin, null);
    }

    private async Task SendRateList(ConnectedClient admin)
    {
        var rates = _db.GetRates();
        await SendTo(admin, NetworkMessage.Create(MessageType.RateList, rates));
    }

    private async Task SendProductRequests(ConnectedClient admin)
    {
        // Router de pcs: el admin solo recibe las solicitudes de los pcs que ve.
        var requests = _db.GetProductRequests(pendingOnly: true)
            .Where(r => IsAdminAllowed(admin, r.ComputerNumber)).ToList();
        // The filtered list is sent even when it is empty, which replaces whatever list the admin
        // showed before.
        await SendTo(admin, NetworkMessage.Create(MessageType.ProductRequestList, requests));
    }

    private async Task SendAppCategories(ConnectedClient admin)
    {
        await SendTo(admin, NetworkMessage.Create(MessageType.AppCategoryList, _db.GetAppCategories()));
    }

    private async Task SendAppList(ConnectedClient admin)
    {
        await SendTo(admin, NetworkMessage.Create(MessageType.AppList, _db.GetApps(enabledOnly: true)));
    }

    private async Task SendBookings(ConnectedClient admin)
    {
        // Only active bookings are sent.
        var bookings = _db.GetBookings(activeOnly: true);
        await SendTo(admin, NetworkMessage.Create(MessageType.BookingList, bookings));
    }

    private async Task SendEmployeeList(ConnectedClient admin)
    {
        // The employee list goes only to the requester; `BroadcastEmployeeListToAdminsAsync` sends
        // the same query's result to every admin.
        var employees = _db.GetEmployees();
        await SendTo(admin, NetworkMessage.Create(MessageType.EmployeeList, employees));
    }

    private async Task SendEmployeeGroupList(ConnectedClient admin)
    {
        var groups = _db.GetEmployeeGroups();
        await SendTo(admin, NetworkMessage.Create(MessageType.EmployeeGroupList, groups));
    }
}
