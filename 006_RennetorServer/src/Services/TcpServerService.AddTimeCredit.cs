/*
 * Handles an admin request that adds prepaid time credit to a member. It reads the JSON payload
 * and stores the credit, and a paid credit with a payment method also updates total spent and
 * cashback. If the member is playing, the amount becomes seconds that are added to the session,
 * the computer record and the PC client. It then logs a financial entry and sends the member
 * update, credit list and balance to the admin before an OK reply.
 */
using Rennetor.Server.Data;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using System.Windows;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    // ─── Admin actions ────────────────────────────────────────────────────────

    private async Task HandleAddTimeCredit(ConnectedClient admin, NetworkMessage msg)
    {
        dynamic? req      = JsonConvert.DeserializeObject(msg.Payload);
        int      memberId = (int)req!.MemberId;
        decimal  amount   = (decimal)req.Amount;
        // A missing IsPaid counts as unpaid, shown as "Pay Later".
        bool     isPaid   = req.IsPaid != null && (bool)req.IsPaid;
        string   notes    = (string?)req.Notes    ?? "";
        int?     pmId     = (int?)req.PaymentMethodId;

        // Rejects zero or negative amounts before anything is written.
        if (amount <= 0) { await SendError(admin, "Amount must be greater than zero."); return; }

        string addedBy = ResolveEmployeeName(admin.Employee?.Id);
        _db.GetOrCreateUserSession(memberId);
        _db.AddTimeCredit(memberId, amount, isPaid, notes, addedBy, pmId);
        // Spending and cashback apply only when the credit is paid and pmId is above zero; a null
        // or zero pmId skips both.
        if (isPaid && pmId is > 0)
        {
            _db.IncrementMemberTotalSpent(memberId, amount);
            _db.ApplyCashbackAndMilestones(memberId, amount, forProducts: false, applyCashback: true);
        }

        string currency = LoadCurrency();

        // F22: If member is currently playing, immediately extend their session
        ActiveSession? activeSess = _sessionService.GetActiveSessionByMemberId(memberId);
        // Extends only sessions with zero or more seconds remaining; a negative value skips the
        // extension.
        if (activeSess is { Session.TimeRemainingSeconds: >= 0 })
        {
            Computer? comp;
            // The computer is looked up and later updated under _computersLock, which guards the
            // shared computer list.
            lock (_computersLock) comp = Find(activeSess.Session.ComputerNumber);
            // Clamping the rate to at least 1 keeps the divisor below from being zero.
            decimal effectiveRate = Math.Max(1, activeSess.Session.RatePerHour);
            decimal extraCost     = comp != null
                ? Math.Max(0, activeSess.Session.PlayerCount - comp.MinPlayers) * comp.ExtraPlayerCostPerHour
                : 0;
            // With amount 10, rate 5 and one player over MinPlayers at 5 per hour, this gives
            // 10*3600/(5+5) = 3600 seconds. The int cast drops any fraction.
            int extraSeconds = (int)(amount * 3600 / (effectiveRate + extraCost));
            _sessionService.ExtendSessionSeconds(activeSess.Session.ComputerId, extraSeconds, amount);
            if (comp != null)
                lock (_computersLock) comp.TimeRemainingSeconds += extraSeconds;

            // Push fresh time to the PC client
            SendToPC(activeSess.Session.ComputerNumber,
                NetworkMessage.Create(MessageType.TimeUpdate,
                    new SessionTimeUpdatePayload(activeSess.Session.TimeRemainingSeconds, 0)));
            await NotifyAdmins(activeSess.Session.ComputerNumber);
        }

        // Cost is pushed for any active session, including ones the extension check skipped.
        if (activeSess != null)
            PushCostForComputer(activeSess.Session.ComputerId);

        PaymentType? timeCreditPmType = null;
        string? timeCreditPmNote = null;
        // The payment type and note for the log are resolved under the same paid-with-method
        // condition as cashback.
        if (isPaid && pmId is > 0)
        {
            var (tct, _, tcn) = ResolvePaymentDisplay(pmId.Value);
            timeCreditPmType = tct;
            timeCreditPmNote = tcn;
        }
        _db.AddLog(new ActivityLog
        {
            EmployeeId   = admin.Employee?.Id,
            EmployeeName = ResolveEmployeeName(admin.Employee?.Id),
            MemberId     = memberId,
            MemberUsername = ResolveMemberUsername(memberId),
            LogType      = LogType.Financial,
            Action       = "time_credit_added",
            Details      = $"Time credit: {MoneyFormatter.Format(amount, currency)}{(isPaid ? "" : " (Pay Later)")}",
            IsFinancial  = true,
            Cost         = amount,
            IsPaid        = isPaid,
            PaymentMethod = timeCreditPmType,
            Note          = timeCreditPmNote,
            IpAddress     = admin.IpAddress
        });
        await BroadcastMemberUpdateAsync(memberId);

        // F15: Push updated time credit history to admin for live view update
        List<MemberTimeCredit> credits = _db.GetTimeCredits(memberId);
        // The credit list is read after the insert, so it includes the new credit.
        await SendTo(admin, NetworkMessage.Create(MessageType.TimeCreditList, credits));

        // F18: Push updated UserSession balance to admin
        UserSession updatedSession = _db.GetUserSessionData(memberId);
        await SendTo(admin, NetworkMessage.Create(MessageType.UserSessionData, updatedSession));

        await SendOk(admin, $"Time credit of {MoneyFormatter.Format(amount, currency)} added{(isPaid ? "" : " (Pay Later)")}.");
    }
}
