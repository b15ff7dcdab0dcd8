/*
 * Handles admin requests that change recorded money or read it back. It re-dates paid records,
 * voids balance top-ups and withdrawals, edits offer packages and returns expenses for a date
 * window. The date, void and expense handlers call CheckAdminPermission first and stop if it
 * fails. Each handler reads fields from the message payload and calls _db. It then replies with
 * SendOk or SendError, or broadcasts a refreshed list. The date and void handlers write to the
 * activity log only after their database step succeeds.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Rennetor.Server.Data;
using Rennetor.Shared.Constants;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Serilog;
using LogContext = Serilog.Context.LogContext;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleUpdateFinancialDate(ConnectedClient admin, Rennetor.Shared.Network.NetworkMessage msg)
    {
        if (!await CheckAdminPermission(admin, "admin:editfinancial")) return;

        // The payload is parsed as untyped JSON, and EntityType, Id and NewDate are read by name
        // and cast.
        dynamic req = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        string entityType = (string)req.EntityType;
        int entityId = (int)req.Id;
        DateTime newDate = (DateTime)req.NewDate;

        bool ok;
        // The entity type picks which store's date is rewritten. "balance" changes an activity-log
        // entry's timestamp rather than a paid-at field. Any other value gets an error reply, and
        // nothing is changed or logged.
        switch (entityType)
        {
            case "session":
                ok = _db.UpdateSessionDatePaid(entityId, newDate);
                break;
            case "product":
                ok = _db.UpdateProductPaidAt(entityId, newDate);
                break;
            case "timecredit":
                ok = _db.UpdateTimeCreditPaidAt(entityId, newDate);
                break;
            case "offer":
                ok = _db.UpdateOfferPaidAt(entityId, newDate);
                break;
            case "balance":
                ok = _db.UpdateActivityLogDateTime(entityId, newDate);
                break;
            default:
                await SendError(admin, $"Unknown entity type '{entityType}'.");
                return;
        }

        // A false result from the update gets an error reply, and no audit entry is written.
        if (!ok)
        {
            await SendError(admin, $"Could not update date — the record may be unpaid, voided, or no longer exist.");
            return;
        }

        // Cost is 0 because moving a date moves no money. The log line records the new date to the
        // minute.
        LogFinancialActivity(admin.Employee?.Id, null, 0, admin.IpAddress,
            "financial_date_edited",
            $"{entityType} #{entityId} report date changed to {newDate:yyyy-MM-dd HH:mm} by {admin.Employee?.Username ?? "admin"}",
            cost: 0, logType: LogType.Employee);

        await SendOk(admin, "Pay-date updated.");
    }

    private async Task HandleVoidBalanceTransaction(ConnectedClient admin, Rennetor.Shared.Network.NetworkMessage msg)
    {
        if (!await CheckAdminPermission(admin, "admin:editfinancial")) return;

        dynamic req = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int logId = (int)req.LogId;

        // Rejects in this order: the entry is missing, it is already void, or it has no member
        // whose balance could be reversed.
        var txn = _db.GetActivityLogById(logId);
        if (txn == null) { await SendError(admin, "Transaction not found."); return; }
        if (txn.IsVoid) { await SendError(admin, "Transaction is already voided."); return; }
        if (txn.MemberId == null) { await SendError(admin, "Transaction has no member to reverse."); return; }

        int memberId = txn.MemberId.Value;
        decimal amount = txn.Cost;
        string currency = LoadCurrency();

        // Only top-ups and withdrawals are voided here. This check runs before VoidActivityLog so
        // other actions are never marked void.
        if (txn.Action is not ("balance_topup" or "balance_withdrawn"))
        {
            await SendError(admin, $"'{txn.Action}' transactions can't be voided here — void the related session/product/credit instead.");
            return;
        }

        // A false result from VoidActivityLog is reported as already voided, and the balance is
        // left untouched.
        if (!_db.VoidActivityLog(logId))
        {
            await SendError(admin, "Transaction is already voided.");
            return;
        }

        // Reverse only the top-up/withdrawal amount. Bonus/cashback from a top-up
        // is deliberately not clawed back.
        switch (txn.Action)
        {
            // The original movement is undone. For example, a top-up of 20 deducts 20 from the
            // balance and lowers total spent by 20. A withdrawal of 20 adds 20 back and raises
            // total spent by 20.
            case "balance_topup":
                _db.DeductBalance(memberId, amount);
                _db.DecrementMemberTotalSpent(memberId, amount);
                break;
            case "balance_withdrawn":
                _db.AddBalance(memberId, amount);
                _db.IncrementMemberTotalSpent(memberId, amount);
                break;
            default:
                await SendError(admin, $"'{txn.Action}' transactions can't be voided here — void the related session/product/credit instead.");
                return;
        }

        // The audit entry carries the reversed amount as its cost and is recorded as a cash
        // payment.
        LogFinancialActivity(admin.Employee?.Id, memberId, 0, admin.IpAddress,
            "balance_transaction_voided",
            $"Voided {txn.Action} #{logId} ({MoneyFormatter.Format(amount, currency)}) by {admin.Employee?.Username ?? "admin"}. Bonus/cashback from a top-up is NOT auto-reversed.",
            logType: LogType.Employee, cost: amount, paymentMethod: PaymentType.Cash);

        // Pushes the member's new state to clients after the balance change.
        await BroadcastMemberUpdateAsync(memberId);
        await SendOk(admin, "Balance transaction voided.");
    }

    /// <summary>
    /// Replies to the requesting client alone with the full package list.
    /// </summary>
    private Task HandleGetOfferPackages(ConnectedClient client)
        => SendTo(client, NetworkMessage.Create(MessageType.OfferPackageList, _db.GetOfferPackages()));

    private async Task HandleAddOfferPackage(ConnectedClient client, NetworkMessage msg)
    {
        var p = msg.GetPayload<OfferPackage>();
        // Stores the id returned by _db on the package before the list is rebroadcast.
        p.Id = _db.AddOfferPackage(p);
        // Admins receive the whole list again rather than only the added package.
        await BroadcastOfferPackageListToAdminsAsync();
    }

    private async Task HandleUpdateOfferPackage(ConnectedClient client, NetworkMessage msg)
    {
        _db.UpdateOfferPackage(msg.GetPayload<OfferPackage>());
        await BroadcastOfferPackageListToAdminsAsync();
    }

    private async Task HandleDeleteOfferPackage(ConnectedClient client, NetworkMessage msg)
    {
        dynamic req = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int id = (int)req.Id;
        _db.DeleteOfferPackage(id);
        await BroadcastOfferPackageListToAdminsAsync();
    }

    private async Task HandleGetExpenses(ConnectedClient admin, Rennetor.Shared.Network.NetworkMessage msg)
    {
        if (!await CheckAdminPermission(admin, "admin:viewexpenses")) return;
        // Takes the from/to dates from the message. SendExpenseWindow then replies with the
        // expenses for that range.
        var (fromDate, toDate) = ParseExpenseWindow(msg);
        await SendExpenseWindow(admin, fromDate, toDate);
    }
}
