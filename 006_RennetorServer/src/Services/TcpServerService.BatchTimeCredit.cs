/*
 * Handles an admin request to add time credit to several members in one message. The JSON payload
 * carries one paid flag, notes and payment method shared by all entries, plus a list of member and
 * amount pairs. Each positive amount is stored through _db, turned into extra seconds for any
 * active session of that member, sent to the PC and to admins, and recorded as a financial
 * activity log. Non-positive amounts are collected as failures, and one summary reply goes back to
 * the requesting admin.
 */
using System.IO;
using System.Net.Sockets;
using Rennetor.Server.Data;
using Newtonsoft.Json;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleBatchAddTimeCredit(ConnectedClient admin, NetworkMessage msg)
    {
        dynamic d = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        // Absent fields fall back to defaults: IsPaid to false, Notes to an empty string and
        // PaymentMethodId to null.
        bool isPaid = d.IsPaid != null && (bool)d.IsPaid;
        string? notes = d.Notes != null ? (string)d.Notes : "";
        int? pmId = d.PaymentMethodId != null ? (int)d.PaymentMethodId : null;
        string currency = LoadCurrency();
        string addedByEmp = ResolveEmployeeName(admin.Employee?.Id);

        // Parse items: list of {MemberId, Amount}
        var items = ((Newtonsoft.Json.Linq.JArray)d.Items)
            .Select(x => (MemberId: (int)x["MemberId"], Amount: (decimal)x["Amount"]))
            .ToList();

        var failures = new List<string>();
        int succeeded = 0;

        // Resolve payment display for financial log
        PaymentType? batchPay = null;
        string? batchNote = null;
        // Payment display is resolved once for the whole batch, and only for paid credit with a
        // positive method id; otherwise every log entry gets a null payment and note.
        if (isPaid && pmId != null && pmId > 0)
        {
            var (pt2, _, note2) = ResolvePaymentDisplay(pmId.Value);
            batchPay = pt2; batchNote = note2;
        }

        foreach (var (memberId, amount) in items)
        {
            // A rejected entry is skipped entirely: nothing is stored, logged or counted as
            // succeeded.
            if (amount <= 0)
            {
                failures.Add($"Member {memberId}: amount must be > 0");
                continue;
            }

            _db.AddTimeCredit(memberId, amount, isPaid, notes, addedByEmp, pmId);

            // ── Extend active session immediately ─────────────────────────
            var active = _sessionService.GetActiveSessionByMemberId(memberId);
            if (active != null && active.Session.TimeRemainingSeconds >= 0)
            {
                Computer? pc;
                lock (_computersLock) pc = Find(active.Session.ComputerNumber);

                // Math.Max keeps the divisor at least 1, so a zero rate cannot divide by zero.
                // Example: rate 60, three players with MinPlayers 2 and extra cost 20 gives 60 +
                // 20 = 80 per hour, so an amount of 40 adds 40 * 3600 / 80 = 1800 seconds.
                decimal totalRate = Math.Max(1m, active.Session.RatePerHour);
                decimal extraRate = pc != null ? Math.Max(0, active.Session.PlayerCount - pc.MinPlayers) * pc.ExtraPlayerCostPerHour : 0;
                int addSecs = (int)(amount * 3600m / (totalRate + extraRate));

                _sessionService.ExtendSessionSeconds(active.Session.ComputerId, addSecs, amount);
                // The in-memory computer's remaining time is changed under the same lock used to
                // find it.
                if (pc != null) { lock (_computersLock) pc.TimeRemainingSeconds += addSecs; }

                SendToPC(active.Session.ComputerNumber, NetworkMessage.Create(MessageType.TimeUpdate,
                    new { Seconds = active.Session.TimeRemainingSeconds, ExpiryTicks = 0 }));
                await NotifyAdmins(active.Session.ComputerNumber);
            }

            _db.AddLog(new ActivityLog
            {
                EmployeeId = admin.Employee?.Id, EmployeeName = addedByEmp,
                MemberId = memberId, MemberUsername = ResolveMemberUsername(memberId),
                LogType = LogType.Financial, Action = "time_credit_added",
                Details = $"Batch time credit: {Rennetor.Shared.Helpers.MoneyFormatter.Format(amount, currency)}{(isPaid ? "" : " (Pay Later)")}",
                IsFinancial = true, Cost = amount,
                IsPaid = isPaid,
                PaymentMethod = batchPay,
                Note = batchNote,
                IpAddress = admin.IpAddress
            });
            succeeded++;
            BroadcastMemberUpdateAsync(memberId);
        }

        string resultMsg = failures.Count > 0
            ? $"Time credit added to {succeeded} device(s). {failures.Count} failed.\n{string.Join("\n", failures)}"
            : $"Time credit added to {succeeded} device(s){(isPaid ? "" : " (Pay Later)")}.";

        // An error is sent only when every entry failed; an empty item list yields an OK reply
        // reporting zero devices.
        if (failures.Count > 0 && failures.Count == items.Count)
            await SendError(admin, resultMsg);
        else
            await SendOk(admin, resultMsg);
    }
}
