/*
 * Credits or debits a member's stored balance at an admin's request. Each handler parses a JSON
 * payload and rejects a non-positive amount before any database write. It then changes the balance
 * through _db and writes a financial ActivityLog holding before and after balances and the payment
 * method display. Finally it adjusts the member's total spent, notifies connected clients and
 * replies to the admin. Top-ups also apply cashback and milestones and push offers, while
 * withdrawals only reverse total spent.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Windows;
using Rennetor.Server.Data;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Serilog;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    // ── Add balance to member ────────────────────────────────────────────────
    private async Task HandleAddBalance(ConnectedClient admin, NetworkMessage msg)
    {
        // MemberId and Amount are read unconditionally; only PaymentMethodId is treated as
        // optional.
        dynamic data     = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int memberId     = (int)data.MemberId;
        decimal amount   = (decimal)data.Amount;

        // An absent payment method becomes 0, which is passed on to ResolvePaymentDisplay as is.
        int pmId = data.PaymentMethodId != null ? (int)data.PaymentMethodId : 0;
        if (amount <= 0) { await SendError(admin, "Amount must be greater than zero."); return; }

        // The balance is read before and after AddBalance instead of being computed, so the log
        // shows stored values; for example, 50 before and a 20 top-up log 70 after.
        decimal balanceBefore = _db.GetMemberBalance(memberId);
        _db.AddBalance(memberId, amount);
        var balanceAfter = _db.GetMemberBalance(memberId);
        var currency2    = LoadCurrency();

        // The payment type goes to the log's PaymentMethod field, the name into Details and the
        // reply, and the note into Note.
        var (paymentType, pmName, pmNote) = ResolvePaymentDisplay(pmId);
        var resolvedEmpName2 = ResolveEmployeeName(admin.Employee?.Id);
        _db.AddLog(new ActivityLog
        {
            EmployeeId     = admin.Employee?.Id,
            EmployeeName   = resolvedEmpName2,
            MemberId       = memberId,
            MemberUsername = ResolveMemberUsername(memberId),
            LogType        = LogType.Financial,
            Action         = "balance_topup",
            Details        = $"Added {MoneyFormatter.Format(amount, currency2)} via {pmName} | Before: {MoneyFormatter.Format(balanceBefore, currency2)} → After: {MoneyFormatter.Format(balanceAfter, currency2)}",
            Note           = pmNote,
            IsFinancial    = true,
            Cost           = amount,
            UserBalance    = balanceAfter,
            PaymentMethod  = paymentType,
            IsPaid         = true,
            IpAddress      = admin.IpAddress
        });

        // تجمیع total_spent و cashback و milestone برای عضو
        _db.IncrementMemberTotalSpent(memberId, amount);
        // The top-up is passed as a session (non-product) spend with cashback, and the returned
        // bonus amount feeds the station push below.
        decimal bonusAdded = _db.ApplyCashbackAndMilestones(memberId, amount, forProducts: false, applyCashback: true);

        // The member update is broadcast first, and then the offers and balance are pushed to the
        // member's station.
        await BroadcastMemberUpdateAsync(memberId);
        // اطلاع‌رسانی فوری به ClientPC (FeaturedProductsControl + MemberProfilePanel)
        await PushMemberOffersToClientPCAsync(memberId);
        // The station receives the total credited change, for example a 20 top-up earning a 2
        // bonus pushes 22.
        await PushMemberBalanceToClientPCAsync(memberId, amount + bonusAdded);
        await SendOk(admin, $"{MoneyFormatter.Format(amount, currency2)} added via {pmName} — new balance: {MoneyFormatter.Format(balanceAfter, currency2)}");
    }
    // ── Withdraw balance from member ────────────────────────────────────────
    private async Task HandleWithdrawBalance(ConnectedClient admin, NetworkMessage msg)
    {
        dynamic data     = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int     memberId = (int)data.MemberId;
        decimal amount   = (decimal)data.Amount;
        int pmId2 = data.PaymentMethodId != null ? (int)data.PaymentMethodId : 0;
        // A missing Reason becomes empty, which selects the shorter Details format below.
        string reason    = data.Reason != null ? (string)data.Reason : "";

        // The balance is read before validation because the insufficient-balance check and its
        // error message both need it.
        decimal balanceBefore = _db.GetMemberBalance(memberId);
        var curr = LoadCurrency();

        if (amount <= 0)    { await SendError(admin, "Withdrawal amount must be greater than zero."); return; }
        // This check only stops the request early; WithdrawBalance below still decides whether the
        // debit succeeds.
        if (amount > balanceBefore) { await SendError(admin, $"Insufficient balance. Current balance: {MoneyFormatter.Format(balanceBefore, curr)}"); return; }

        // When this returns false, nothing is logged and total spent is left unchanged, and the
        // error reports a freshly read balance.
        if (!_db.WithdrawBalance(memberId, amount))
        {
            // Double-check after atomic attempt
            await SendError(admin, $"Insufficient balance. Current balance: {MoneyFormatter.Format(_db.GetMemberBalance(memberId), curr)}"); return;
        }

        decimal balanceAfter = _db.GetMemberBalance(memberId);

        var resolvedEmpName3 = ResolveEmployeeName(admin.Employee?.Id);

        // Resolve payment method name for the log pill
        var (paymentType, pmName, pmNote) = ResolvePaymentDisplay(pmId2);

        // With reason "refund" the text reads "Withdrew X via Cash — refund | Before: … → After:
        // …"; without a reason the dash part is dropped.
        string details = string.IsNullOrWhiteSpace(reason)
            ? $"Withdrew {MoneyFormatter.Format(amount, curr)} via {pmName} | Before: {MoneyFormatter.Format(balanceBefore, curr)} → After: {MoneyFormatter.Format(balanceAfter, curr)}"
            : $"Withdrew {MoneyFormatter.Format(amount, curr)} via {pmName} — {reason} | Before: {MoneyFormatter.Format(balanceBefore, curr)} → After: {MoneyFormatter.Format(balanceAfter, curr)}";

        _db.AddLog(new ActivityLog
        {
            EmployeeId     = admin.Employee?.Id,
            EmployeeName   = resolvedEmpName3,
            MemberId       = memberId,
            MemberUsername = ResolveMemberUsername(memberId),
            LogType        = LogType.Financial,
            Action         = "balance_withdrawn",
            Details        = details,
            Note           = pmNote,
            IsFinancial    = true,
            Cost           = amount,
            UserBalance    = balanceAfter,
            PaymentMethod  = paymentType,
            IsPaid         = true,
            IpAddress      = admin.IpAddress
        });

        // بازگشت total_spent
        _db.DecrementMemberTotalSpent(memberId, amount);

        await BroadcastMemberUpdateAsync(memberId);
        // The delta is negative, so the station sees a decrease; no cashback or offers are
        // recalculated on withdrawal.
        await PushMemberBalanceToClientPCAsync(memberId, -amount);
        await SendOk(admin, $"{MoneyFormatter.Format(amount, curr)} withdrawn via {pmName} — new balance: {MoneyFormatter.Format(balanceAfter, curr)}");
    }
}
