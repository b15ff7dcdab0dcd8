/*
 * Handles admin requests to start postpaid sessions on several devices at once and to stop the
 * session on one device. The batch handler works through each requested device number. It skips
 * devices that are not free and connected and, unless bypassed, guests with outstanding debt. For
 * every other device it starts an open-ended session, records the starting employee, pushes the
 * session to the PC and notifies admins. StopSessionCore ends the session, clears the computer,
 * tells the PC, attempts auto-settlement and logs the cost breakdown, and HandleStopSession turns
 * its null result into an error reply.
 */
using System.Net.Sockets;
using Rennetor.Shared.Network;
using Rennetor.Shared.Models;
using Rennetor.Shared.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Text.Json;
using Rennetor.Server.Data;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    /// <summary>
    /// Devices are processed one by one, so a failure or debt on one device never stops the others
    /// from starting.
    /// </summary>
    private async Task HandleBatchStartPostpaidSession(ConnectedClient admin, NetworkMessage msg)
    {
        dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        var numbers = ((JArray)data.ComputerNumbers).Select(x => (int)x).ToList();
        // A missing PlayerCount defaults to one player.
        int playerCount = data.PlayerCount != null ? (int)data.PlayerCount : 1;
        bool bypassGuestDebt = (bool?)data.BypassGuestDebt ?? false;

        var debtItems       = new List<object>();
        var failures        = new List<string>();
        int started = 0;

        foreach (var number in numbers)
        {
            var (computer, error) = GetFreeConnected(number);
            if (computer == null)
            {
                // Failures are collected as "device: reason" lines that later form the summary
                // sent to the admin.
                failures.Add($"{ResolveDeviceName(number)}: {error!}");
                continue;
            }

            var member = _db.GetOrCreateGuestMember(number, computer.Name);
            if (!bypassGuestDebt)
            {
                // A member with no outstanding record counts as zero debt, and any positive amount
                // moves the device to the debt warning list rather than to the failures.
                var outstanding = _db.GetMemberWithOutstanding(member.Id)?.Outstanding ?? 0m;
                if (outstanding > 0)
                {
                    debtItems.Add(new { ComputerNumber = number, Outstanding = outstanding });
                    continue;
                }
            }

            string guestName   = member.Username;
            int    guestMemberId = member.Id;

            string? tgRaw = ResolveMemberUsername(guestMemberId);
            // The log prefers the resolved member username and falls back to the guest username
            // when it is null or empty.
            string logName = !string.IsNullOrEmpty(tgRaw) ? tgRaw : guestName;

            var profile = _db.GetPricingProfileForDeviceType((int)computer.DeviceType);
            var session = _sessionService.StartPostpaidSession(computer.Id, computer.Number, computer.RatePerHour,
                guestName, guestMemberId, playerCount, profile, (int)computer.DeviceType);

            string? startedBy = ResolveEmployeeName(admin.Employee?.Id);
            if (!string.IsNullOrEmpty(startedBy))
                _db.SetSessionStartedBy(session.Id, startedBy);

            ApplySession(computer, session);

            await SyncPersonalFilesConfigOnlyAsync(number);
            // RemainingMinutes of -1 together with OpenEnded tells the PC the postpaid session has
            // no time limit.
            SendToPC(number, NetworkMessage.Create(MessageType.SessionStarted,
                new { SessionId = session.Id, Username = guestName, RemainingMinutes = -1, SessionType = "Postpaid", RatePerHour = session.RatePerHour, OpenEnded = true }));

            // The logged hourly rate adds a charge for each player above MinPlayers; for example,
            // a base of 100, MinPlayers 2, 4 players and an extra cost of 20 gives 100 + 2×20 =
            // 140/hr.
            LogActivity(admin.Employee?.Id, "postpaid_start",
                $"{ResolveDeviceName(number)} '{logName}' @ {MoneyFormatter.Format(computer.RatePerHour + Math.Max(0, playerCount - computer.MinPlayers) * computer.ExtraPlayerCostPerHour, LoadCurrency())}/hr ({playerCount}p)",
                computerNumber: number, memberId: guestMemberId, ip: admin.IpAddress,
                logType: LogType.Session);

            await NotifyAdmins(number);
            await BroadcastMemberUpdateAsync(guestMemberId);
            started++;
        }

        if (debtItems.Count > 0)
            await SendTo(admin, NetworkMessage.Create(MessageType.BatchGuestDebtWarning, new { Items = debtItems }));

        // When every skipped device was skipped for debt and none started, the debt warning is the
        // only reply sent.
        if (debtItems.Count > 0 && started == 0 && failures.Count == 0) return;

        string summary = failures.Count == 0
            ? $"Postpaid session started on {started} device(s)."
            : $"Postpaid: {started} started, {failures.Count} failed.\n" + string.Join("\n", failures);

        // An error is sent only when nothing started and something failed; a mixed outcome is
        // reported as OK with the failure lines appended.
        if (failures.Count > 0 && started == 0)
            await SendError(admin, summary);
        else
            await SendOk(admin, summary);
    }

    private async Task<string?> StopSessionCore(ConnectedClient admin, int number)
    {
        Computer? computer;
        // The computer is looked up under _computersLock, but its status is checked after the lock
        // is released.
        lock (_computersLock) computer = Find(number);

        // Returning null means there was no active session, which the caller reports as an error.
        if (computer?.Status != ComputerStatus.InUse) return null;

        var ended = _sessionService.StopSession(computer.Id);
        ClearComputer(number);

        SendToPC(number, NetworkMessage.Create(MessageType.StopSession, new { }));
        // The auto-settle result is logged as the session's paid flag.
        bool autoSettled = AutoSettleEndedSession(ended);
        // When StopSession returns no ended session, only a plain activity entry with no cost is
        // written.
        if (ended != null)
        {
            string currency = LoadCurrency();
            string productsNote = "";
            if (ended.ProductsCost > 0)
            {
                // Voided product lines are left out of the items note.
                var items = _db.GetSessionProducts(ended.Id).Where(p => !p.IsVoid).ToList();
                if (items.Count > 0)
                    productsNote = " | Items: " + string.Join(", ", items.Select(p =>
                        $"{p.Quantity}× {p.ProductName} = {MoneyFormatter.Format(p.TotalPrice, currency)}"));
            }
            LogFinancialActivity(admin.Employee?.Id, ended.MemberId, number, admin.IpAddress,
                details: $"{ResolveDeviceName(number)} | {ended.UsedMinutes}min | {MoneyFormatter.Format(ResolveSessionRatePerHour(ended), currency)}/hr | Products: {MoneyFormatter.Format(ended.ProductsCost, currency)}{productsNote}",
                action: "session_ended", cost: ended.TotalCost, isPaid: autoSettled,
                logType: LogType.Session);
        }
        else LogActivity(admin.Employee?.Id, "session_ended", ResolveDeviceName(number),
            number, null, admin.IpAddress, logType: LogType.Session);

        await NotifyAdmins(number);
        await NotifyAdminsSessionEnded(number, ended);
        // The cost suffix is omitted when there is no ended session.
        string costNote = ended != null ? $" | Cost: {MoneyFormatter.Format(ended.TotalCost, LoadCurrency())}" : "";
        return $"Session ended on {ResolveDeviceName(number)}{costNote}";
    }

    private async Task HandleStopSession(ConnectedClient admin, NetworkMessage msg)
    {
        dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int number = (int)data.ComputerNumber;
        var ok = await StopSessionCore(admin, number);
        if (ok == null) { await SendError(admin, "No active session on this device."); return; }
        await SendOk(admin, ok);
    }
}
