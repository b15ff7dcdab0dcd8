/*
 * Handles the parts of the TCP server that serve the employee panel on a client PC: employee
 * login, guest sessions started by an employee, and user logout. Login checks the credentials and
 * resolves group permissions. It then requires either full access or the "client:secretpanel" key
 * before replying with a display name and a permission string. A guest session starts only on a
 * Free computer and is tied to a guest member for that computer. Logout stops the session, clears
 * the PC, lets AutoSettleEndedSession try to pay the session from the member's wallet, and then
 * logs the result and notifies admins.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Rennetor.Shared.Helpers;
using Newtonsoft.Json;

namespace Rennetor.Server.Services;

// ══════════════════════════════════════════════════════════════════
//  TCP Server — full LAN control surface
// ══════════════════════════════════════════════════════════════════

public partial class TcpServerService
{
    // ── EMPLOYEE PANEL ────────────────────────────────────────────

    /// <summary>
    /// Employee logged in via client panel -- authenticates, then sends
    /// their display name and permissions back to the client.
    /// </summary>
    private async Task HandleEmployeeClientLogin(ConnectedClient client, NetworkMessage msg)
    {
        // The payload is parsed as dynamic JSON, so Username and Password are read by property
        // name with no schema check.
        dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        string username = (string)data.Username!;
        string password = (string)data.Password!;

        var emp = _db.ValidateEmployee(username, password);
        if (emp is null)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.EmployeeClientLoginResponse,
                new { Success = false, Error = "Invalid credentials." }));
            return;
        }

        // This must run before the check below, which reads emp.IsFullAccess and emp.Permissions.
        ResolveGroupPermissions(emp);

        // A full-access employee passes whatever their permission string holds. Anyone else needs
        // the client:secretpanel key.
        if (!emp.IsFullAccess && !PermissionKey.Has(emp.Permissions, "client:secretpanel"))
        {
            await SendTo(client, NetworkMessage.Create(MessageType.EmployeeClientLoginResponse,
                new { Success = false, Error = "No secret panel access." }));
            return;
        }

        LogActivity(emp.Id, "employee_panel_open",
            $"{emp.Username} → {ResolveDeviceName(client.ComputerNumber)}",
            client.ComputerNumber, null, client.IpAddress, LogType.Employee);

        // An empty Name falls back to Username. Full access is sent as "*", and a null permission
        // string is sent as an empty string.
        await SendTo(client, NetworkMessage.Create(MessageType.EmployeeClientLoginResponse,
            new
            {
                Success = true,
                EmployeeName = emp.Name.Length > 0 ? emp.Name : emp.Username,
                Permissions = emp.IsFullAccess ? "*" : (emp.Permissions ?? "")
            }));
    }

    /// <summary>
    /// Employee-triggered guest session from client panel.
    /// Payload: { "Minutes":30 } for postpaid, { "Minutes":30, "IsPrepaid":true } for prepaid.
    /// </summary>
    private async Task HandleEmpGuestSession(ConnectedClient client, NetworkMessage msg)
    {
        dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);

        Computer? computer;
        // The lookup runs under _computersLock, but the status check after it runs outside the
        // lock.
        lock (_computersLock)
            computer = FindById(client.ComputerId);
        if (computer is null || computer.Status != ComputerStatus.Free)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.Error,
                new { Error = "PC not available for a new session." }));
            return;
        }

        // For example, {"Minutes":30} gives a postpaid session. {"Minutes":0,"IsPrepaid":true} is
        // also postpaid, because the prepaid branch needs minutes above zero.
        bool isPrepaid = (data.IsPrepaid != null) && (bool)data.IsPrepaid == true;
        int minutes = (data.Minutes != null) ? (int)data.Minutes : 0;

        // The pricing profile comes from the computer's device type, and both session kinds
        // receive it.
        var profile = _db.GetPricingProfileForDeviceType((int)computer.DeviceType);

        Session session;
        if (isPrepaid && minutes > 0)
        {
            // Prepaid: create or reuse a Guest Member attached to this computer. Minutes are pre-paid.
            var guest = _db.GetOrCreateGuestMember(computer.Number, computer.Name);
            session = _sessionService.StartPrepaidSession(
                computer.Id, computer.Number, minutes, computer.RatePerHour,
                guest.Id, guest.Username,
                profile: profile, deviceTypeInt: (int)computer.DeviceType);
        }
        else
        {
            // Postpaid guest session.
            var guest = _db.GetOrCreateGuestMember(computer.Number, computer.Name);
            session = _sessionService.StartPostpaidSession(
                computer.Id, computer.Number, computer.RatePerHour,
                guest.Username, guest.Id,
                profile: profile, deviceTypeInt: (int)computer.DeviceType);
        }

        // The session is applied to the computer before the client gets the files sync and the
        // SessionStarted message.
        ApplySession(computer, session);

        // Push the PC's secret navigator files to the client now that it's unlocked.
        await SendPersonalFilesConfigSync(client);

        await SendTo(client, NetworkMessage.Create(MessageType.SessionStarted,
            new
            {
                SessionId = session.Id,
                MemberId = session.MemberId,
                Username = (string?)"Guest",
                TimeRemainingSeconds = session.TimeRemainingSeconds,
                BillingMode = isPrepaid ? "Prepaid" : "Postpaid",
                RatePerHour = session.RatePerHour,
                IsGuest = true,
                Success = true,
            }));

        // Admins are told after the client. A member update is broadcast only when the session
        // carries a member id.
        await NotifyAdmins(computer.Number);
        if (session.MemberId.HasValue)
            await BroadcastMemberUpdateAsync(session.MemberId.Value);
    }

    /// <summary>
    /// Settles an ended session's balance from the member's wallet if there is enough
    /// balance to cover the full total cost. Returns true when the session was settled
    /// this way (and should not go to billing).
    /// </summary>
    private bool AutoSettleEndedSession(Session? ended)
    {
        // A session that is already paid counts as settled, and the wallet is not touched.
        bool isSettled = ended?.IsPaid == true;
        if (!isSettled && ended != null && ended.MemberId.HasValue && ended.TotalCost > 0)
        {
            var memberId = ended.MemberId.Value;
            var balance = _db.GetMemberBalance(memberId);
            // Settlement is all-or-nothing. With a balance of 50 and a TotalCost of 40, the full
            // 40 is deducted and the split is recorded as (40, 0, 0). With a balance of 30,
            // nothing is deducted and the method returns false.
            if (balance >= ended.TotalCost)
            {
                _db.DeductBalance(memberId, ended.TotalCost);
                _db.ApplyBalanceDeduction(ended.Id, ended.TotalCost);
                _db.RecordSessionPaymentSplit(ended.Id, ended.TotalCost, 0, 0);
                _db.MarkSessionPaid(ended.Id, null);
                _db.ApplyCashbackAndMilestones(
                    memberId, ended.TotalCost, forProducts: false, applyCashback: true);
                isSettled = true;
            }
        }

        if (isSettled && ended != null && ended.MemberId.HasValue)
        {
            // This broadcast is not awaited. It also runs for sessions that were already paid on
            // entry.
            _ = BroadcastMemberUpdateAsync(ended.MemberId.Value);
        }

        // An unpaid session with zero cost is marked paid here, so it also returns true.
        if (ended != null && ended.TotalCost == 0 && !isSettled)
        {
            _db.MarkSessionPaid(ended.Id, null);
            isSettled = true;
        }

        return isSettled;
    }

    private async Task HandleLogout(ConnectedClient client)
    {
        // The session is stopped before the computer is cleared. The client is told SessionStopped
        // before any wallet settlement happens.
        var ended = _sessionService.StopSession(client.ComputerId);
        ClearComputer(client.ComputerNumber);

        await SendTo(client, NetworkMessage.Create(MessageType.SessionStopped, new { }));

        bool autoSettled = AutoSettleEndedSession(ended);

        // Update member's last logout timestamp directly on member row
        if (ended != null && ended.TotalCost > 0)
        {
            // This block runs only for a session with a cost. Here the member's last logout is
            // written with MemberId, or 0 when the session has none.
            var currency = LoadCurrency();
            _db.UpdateMemberLastLogout(ended.MemberId.GetValueOrDefault());

            var productsSummary = "";
            if (ended.ProductsCost > 0)
            {
                // Voided product lines are left out of the summary. The summary is built only when
                // some product cost was recorded.
                var items = _db.GetSessionProducts(ended.Id).Where(p => !p.IsVoid).ToList();
                if (items.Count > 0)
                    productsSummary = $" | Items: {string.Join(", ", items.Select(p => $"{p.Quantity}× {p.ProductName} = {MoneyFormatter.Format(p.TotalPrice, currency)}"))}";
            }

            // The financial entry is marked paid only when the wallet settled it. Otherwise it is
            // logged as unpaid for billing.
            LogFinancialActivity(null, ended.MemberId, client.ComputerNumber, client.IpAddress,
                "user_logout",
                $"{ResolveDeviceName(client.ComputerNumber)} | {ended.UsedMinutes}min | {MoneyFormatter.Format(ResolveSessionRatePerHour(ended), currency)}/hr | Products: {MoneyFormatter.Format(ended.ProductsCost, currency)}{productsSummary}",
                ended.TotalCost, isPaid: (ended.TotalCost == 0 || autoSettled),
                logType: LogType.Financial);
        }
        else
        {
            // This branch covers both a missing session (ended is null) and a session with zero
            // cost.
            LogActivity(null, "user_logout", ResolveDeviceName(client.ComputerNumber) + " - no charge", client.ComputerNumber, ended?.MemberId, client.IpAddress, LogType.Financial);
        }
        Log($"PC-{client.ComputerNumber:D2} user logout");
        await NotifyAdmins(client.ComputerNumber);
        // ended may be null here when no session was running on the PC.
        await NotifyAdminsSessionEnded(client.ComputerNumber, ended);
    }
}
