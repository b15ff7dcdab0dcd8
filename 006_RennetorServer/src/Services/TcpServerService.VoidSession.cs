/*
 * Voids a session on an admin's request, after checking the employee's void limit. When the
 * session is linked to a member and not already void, it lowers the member's total spent and
 * returns each part of the payment split. Balance and time go back to their stores, and the cash
 * and bonus parts come back as bonus credit; a financial log records this. The session is then
 * marked void and its time credit resolved, and the admin gets a confirmation plus a fresh
 * unpaid-session list.
 */
using Rennetor.Server.Data;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Serilog;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        private async Task HandleVoidSession(NetworkMessage msg, ConnectedClient admin)
        {
            dynamic payload = JsonConvert.DeserializeObject<object>(msg.Payload);
            int sessionId = payload.SessionId;
            // A missing Reason becomes an empty string, so the later log omits the reason suffix.
            string reason = payload.Reason != null ? (string)payload.Reason : "";
            var voidable = _db.GetSession(sessionId);
            var emp = admin.Employee;
            // The limit is skipped for full-access employees, when no employee is attached, and
            // when the limit is negative. With a limit of 10 and a session cost of 12.50, the void
            // is denied and nothing is changed.
            if (emp is not null && !emp.IsFullAccess && emp.MaxVoidableSessionAmount >= 0m)
            {
                // An unknown session counts as cost 0, so it always passes the limit check.
                decimal sessionCost = voidable?.TotalCost ?? 0m;
                if (sessionCost > emp.MaxVoidableSessionAmount)
                {
                    string cur = LoadCurrency();
                    await SendError(admin, $"Void denied: session cost {MoneyFormatter.Format(sessionCost, cur)} exceeds your void limit of {MoneyFormatter.Format(emp.MaxVoidableSessionAmount, cur)}.");
                    return;
                }
            }

            var employeeName = ResolveEmployeeName(admin.Employee?.Id);
            // Only the part not paid from balance is taken off total spent. With a total of 20 and
            // 5 from balance, total spent drops by 15.
            if (voidable?.IsPaid == true && !voidable.IsVoid && voidable.MemberId != null && _db.GetSessionPaymentMethodId(sessionId) > 0)
            {
                decimal balanceUsed = _db.GetSessionBalanceDeducted(sessionId);
                decimal cashPaid = voidable.TotalCost - balanceUsed;
                if (cashPaid > 0m)
                {
                    _db.DecrementMemberTotalSpent(voidable.MemberId.Value, cashPaid);
                }
            }
            // This check reads IsVoid before VoidSession runs below, so a session that is already
            // void returns no credit again.
            if (voidable is not null && !voidable.IsVoid && voidable.MemberId is int vmid)
            {
                var split = _db.GetSessionPaymentSplit(sessionId);
                decimal balanceRefund = split.balance;
                decimal cashRefund    = split.bonus;
                decimal timeRefund = split.timeBalance;
                // The bonus already used is added separately from the split, so the logged total
                // covers every credit returned.
                decimal totalRefund = balanceRefund + timeRefund + cashRefund + voidable.BonusAmountUsed;

                if (balanceRefund > 0)
                    _db.AddBalance(vmid, balanceRefund);

                if (timeRefund > 0)
                    _db.AddTimeBalance(vmid, timeRefund);

                // Refund cash as bonus — transient
                if (cashRefund > 0)
                    _db.CreateVoidRefundBonus(vmid, cashRefund, appliesToSessions: true, appliesToProducts: false, note: "Voiding Refund", admin.Employee?.Id);

                // Only refund the portion of total bonuses used in this session
                if (voidable.BonusAmountUsed > 0)
                    _db.CreateVoidRefundBonus(vmid, voidable.BonusAmountUsed, appliesToSessions: true, appliesToProducts: false, note: "Voiding Refund (session bonus)", admin.Employee?.Id);

                if (totalRefund > 0)
                {
                    string currency = LoadCurrency();
                    _db.AddLog(new ActivityLog
                    {
                        EmployeeId = admin.Employee?.Id,
                        EmployeeName = employeeName,
                        MemberId = vmid,
                        MemberUsername = ResolveMemberUsername(vmid),
                        ComputerNumber = voidable.ComputerNumber,
                        IpAddress = admin.IpAddress,
                        LogType = LogType.Financial,
                        Action = "void_refund",
                        Details = $"Session {sessionId} voided — refunded {MoneyFormatter.Format(balanceRefund, currency)} balance, {MoneyFormatter.Format(timeRefund, currency)} time credit, {MoneyFormatter.Format(cashRefund + voidable.BonusAmountUsed, currency)} bonus",
                        IsFinancial = true,
                        Cost = totalRefund,
                        UserBalance = _db.GetMemberBalance(vmid)
                    });
                }
            }
            // VoidSession runs even when the session lookup returned null or nothing was refunded.
            _db.VoidSession(sessionId, admin.Employee?.Id, employeeName);
            _db.SetSessionTimeCreditResolved(sessionId);
            int? memberId = voidable?.MemberId;

            LogActivity(admin.Employee?.Id, "session_voided",
                $"Session {sessionId} voided by {employeeName}" + (string.IsNullOrEmpty(reason) ? "" : $" — Reason: {reason}"),
                0, memberId, admin.IpAddress, LogType.Employee);
            // Only sessions with a member trigger a member update broadcast.
            if (memberId.HasValue) await BroadcastMemberUpdateAsync(memberId.Value);
            await SendOk(admin, "Session voided");
            // The list is sent after the OK so the admin's view reflects the void.
            await SendTo(admin, NetworkMessage.Create(MessageType.UnpaidSessionList, _db.GetUnpaidSessions()));
        }
    }
}
