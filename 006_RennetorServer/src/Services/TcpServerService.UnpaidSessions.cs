/*
 * Admin request handlers that parse a dynamic JSON payload, act on member logs or sessions through
 * _db, and reply to the requesting admin. The session handlers look up the session's member before
 * changing it, so that member's clients can be told about the change afterwards. They finish by
 * resending the unpaid-session list so the admin view matches the stored state. The debt transfer
 * is permission-gated and writes a financial log whose wording and IsPaid flag depend on whether
 * the member was debited.
 */
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Rennetor.Server.Data;
using Rennetor.Shared.Constants;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Serilog;
using ModelLogType = Rennetor.Shared.Models.LogType;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleGetMemberLogs(ConnectedClient admin, NetworkMessage msg)
    {
        dynamic req = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int    mid  = (int)req.MemberId;
        // Missing Days, Limit or Offset fall back to 30, 0 and 0 before being passed to
        // GetLogsForMember; MemberId has no fallback, so the cast fails if it is absent.
        int    days = req.Days != null ? (int)req.Days : 30;
        int    lim  = req.Limit != null ? (int)req.Limit : 0;
        int    off  = req.Offset != null ? (int)req.Offset : 0;
        var    logs = _db.GetLogsForMember(mid, days, lim, off);
        await SendTo(admin, NetworkMessage.Create(MessageType.MemberLogList, logs));
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Session HIDE / VOID
    // ─────────────────────────────────────────────────────────────────────────

    private async Task HandleMarkSessionUnpaid(ConnectedClient admin, NetworkMessage msg)
    {
        dynamic req = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int sid = (int)req.SessionId;

        // The member id is read before the session changes. It is null when the session is not
        // found or has no member, and then no member broadcast is sent.
        int? memberIdBefore = _db.GetSession(sid)?.MemberId;
        _db.MarkSessionUnpaid(sid);
        LogActivity(admin.Employee?.Id, "payment_hidden",
            $"Session {sid} hidden from Logouts by {admin.Employee?.Username ?? "admin"}",
            0, null, admin.IpAddress, ModelLogType.System);

        if (memberIdBefore.HasValue)
            await BroadcastMemberUpdateAsync(memberIdBefore.Value);

        // The confirmation goes out before the refreshed unpaid list, so the admin receives two
        // messages in that order.
        await SendOk(admin, "Session hidden from Logouts");
        var updated = _db.GetUnpaidSessions();
        await SendTo(admin, NetworkMessage.Create(MessageType.UnpaidSessionList, updated));
    }

    private async Task HandleHideSession(ConnectedClient admin, NetworkMessage msg)
    {
        dynamic req       = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int     sessionId = (int)req.SessionId;

        int? memberId = _db.GetSession(sessionId)?.MemberId;
        _db.HideSession(sessionId);
        var unpaidAfterHide = _db.GetUnpaidSessions();
        await SendTo(admin, NetworkMessage.Create(MessageType.UnpaidSessionList, unpaidAfterHide));
        // The broadcast task is discarded rather than awaited, so this handler neither waits for
        // it nor observes its exceptions, unlike the mark-unpaid handler.
        if (memberId.HasValue)
            _ = BroadcastMemberUpdateAsync(memberId.Value);
    }

    private async Task HandleTransferDebt(ConnectedClient admin, NetworkMessage msg)
    {
        if (!await CheckAdminPermission(admin, "admin:transferdebt"))
            return;

        dynamic req       = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int     sessionId = (int)req.SessionId;
        int     memberId  = (int)req.MemberId;

        // The session is loaded before the transfer so its TotalCost can be logged; a missing
        // session logs a cost of 0.
        var session   = _db.GetSession(sessionId);
        var empName   = ResolveEmployeeName(admin.Employee?.Id);
        // The returned flag drives the log: true logs a debit with the new balance, false logs an
        // insufficient balance with the session left unpaid.
        bool debited  = _db.TransferDebtToMember(sessionId, memberId, admin.Employee?.Id, empName);
        // The balance is read after the transfer, so it already reflects any debit.
        var balAfter  = _db.GetMemberBalance(memberId);

        _db.AddLog(new ActivityLog
        {
            EmployeeId   = admin.Employee?.Id,
            EmployeeName = empName,
            MemberId     = memberId,
            MemberUsername = ResolveMemberUsername(memberId),
            LogType      = ModelLogType.System,
            Action       = "debt_transferred",
            Details      = debited
                ? $"Session {sessionId} debt moved to member | Cost: {MoneyFormatter.Format(session?.TotalCost ?? 0, LoadCurrency())} | Balance after: {MoneyFormatter.Format(balAfter, LoadCurrency())}"
                : $"Session {sessionId} debt moved to member | Cost: {MoneyFormatter.Format(session?.TotalCost ?? 0, LoadCurrency())} | Insufficient balance ({MoneyFormatter.Format(balAfter, LoadCurrency())}) — left unpaid",
            IsFinancial  = true,
            Cost         = session?.TotalCost ?? 0,
            UserBalance  = balAfter,
            IsPaid       = debited,
            IpAddress    = admin.IpAddress
        });

        // Member clients are notified whether or not the debit succeeded.
        await BroadcastMemberUpdateAsync(memberId);
        await SendOk(admin, "Debt transferred to member account");

        var updated = _db.GetUnpaidSessions();
        await SendTo(admin, NetworkMessage.Create(MessageType.UnpaidSessionList, updated));
    }
}
