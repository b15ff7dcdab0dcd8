/*
 * Starts a prepaid session that is already paid for, on a free connected computer, at an admin's
 * request. The JSON payload is read dynamically. The computer's guest member is then checked for
 * an unpaid balance. If that passes, the session is created, marked paid, applied to the computer,
 * announced to the PC and logged as a financial activity. The admin gets either a debt warning or
 * a confirmation, and admins and the guest member's data are then notified.
 */
using Rennetor.Shared.Constants;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Rennetor.Server.Data;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleStartPrepaidPaid(ConnectedClient admin, NetworkMessage msg)
    {
        dynamic s           = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int    number        = (int)s.ComputerNumber;
        int    mins          = (int)s.Minutes;
        bool   hasPM         = s.PaymentMethodId != null;
        // With no payment method in the payload, pmId is 0, and that 0 goes on to both
        // MarkSessionPaidAt and ResolvePaymentDisplay.
        int    pmId          = hasPM ? (int)s.PaymentMethodId : 0;
        // A missing PlayerCount counts as one player.
        int    playerCount   = s.PlayerCount != null ? (int)s.PlayerCount : 1;

        var (computer, err) = GetFreeConnected(number);
        if (computer is null) { await SendError(admin, err!); return; }

        var pp    = _db.GetPricingProfileForDeviceType((int)computer.DeviceType);
        var guest = _db.GetOrCreateGuestMember(number, computer.Name);

        // The debt check is skipped only when BypassGuestDebt is present and true.
        if (!(s.BypassGuestDebt != null && (bool)s.BypassGuestDebt))
        {
            var debtMember = _db.GetMemberWithOutstanding(guest.Id);
            decimal outstanding = debtMember?.Outstanding ?? 0m;
            // Any positive outstanding balance ends the request with a warning, before any session
            // exists.
            if (outstanding > 0m)
            {
                await SendTo(admin, NetworkMessage.Create(MessageType.GuestDebtWarning,
                    new
                    {
                        ComputerNumber = number,
                        Outstanding    = outstanding,
                        LastSessionId  = debtMember?.CanResumeSession == true ? debtMember.LastSessionId : null
                    }));
                return;
            }
        }

        var session = _sessionService.StartPrepaidSession(computer.Id, computer.Number, mins, computer.RatePerHour, guest.Id, guest.Username, playerCount, pp, (int)computer.DeviceType);
        var _adminName = ResolveEmployeeName(admin.Employee?.Id);
        if (!string.IsNullOrEmpty(_adminName)) _db.SetSessionStartedBy(session.Id, _adminName);

        // The paid time is the session's own start time, not the current time.
        _db.MarkSessionPaidAt(session.Id, session.StartTime, pmId, null, "");

        ApplySession(computer, session);
        await SyncPersonalFilesConfigOnlyAsync(number);
        SendToPC(number, NetworkMessage.Create(MessageType.SessionStarted, new
        {
            sessionId        = session.Id,
            username         = "Guest",
            timeRemainingSec = session.TimeRemainingSeconds,
            sessionType      = "Prepaid",
            rate             = session.RatePerHour,
            unlockPc         = true
        }));

        var (pmType, _, pmShort) = ResolvePaymentDisplay(pmId);
        // The charge is quoted from the same computer, pricing profile, minutes and player count
        // used to start the session, and is the amount logged.
        var prepaidCharge = QuotePrepaidCharge(computer, pp, mins, playerCount);
        LogFinancialActivity(admin.Employee?.Id, guest.Id, number,
            admin.IpAddress, "prepaid_start_paid",
            $"{ResolveDeviceName(number)} {mins} min | {Rennetor.Shared.Helpers.MoneyFormatter.Format(prepaidCharge, LoadCurrency())} via {pmShort}",
            prepaidCharge, paymentMethod: pmType, isPaid: true,
            logType: Rennetor.Shared.Models.LogType.Session,
            note: pmShort);

        await SendOk(admin, $"Prepaid session started on {ResolveDeviceName(number)}, member logged in ({mins} min)");
        Log($"PrepaidPaid PC-{number:D2} ({mins}min pmId={pmId})");
        await NotifyAdmins(number);
        await BroadcastMemberUpdateAsync(guest.Id);
    }
}
