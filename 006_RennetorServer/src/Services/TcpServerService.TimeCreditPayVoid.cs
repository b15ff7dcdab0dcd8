/*
 * Settles or voids a member's time credit on an admin's request, reading the request fields from a
 * loosely typed JSON payload. Settling first checks that the credit is still open. It then takes
 * any wallet portions (balance, bonus, time balance) from the member, shrinks the credit to its
 * used amount when the admin sent a lower payable figure, marks the credit paid and writes
 * financial log entries. Voiding asks the data layer to void the credit, then logs the amounts it
 * gave back and the optional reason. Both handlers then refresh the member's views and reply to
 * the admin with an OK.
 */
using Rennetor.Server.Data;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using System.Net.Sockets;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleMarkTimeCreditPaid(ConnectedClient admin, NetworkMessage msg)
    {
        // Only CreditId is read without a fallback; every other field takes a default when absent:
        // no payment method, zero deductions and member 0.
        dynamic d = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int creditId = (int)d.CreditId;
        int? paymentMethodId = d.PaymentMethodId != null ? (int)d.PaymentMethodId : default(int?);
        decimal balanceToDeduct = d.BalanceToDeduct != null ? (decimal)d.BalanceToDeduct : 0M;
        decimal bonusToDeduct = d.BonusToDeduct != null ? (decimal)d.BonusToDeduct : 0M;
        decimal timeBalanceToDeduct = d.TimeBalanceToDeduct != null ? (decimal)d.TimeBalanceToDeduct : 0M;
        // When sent, PayableAmount is compared with the stored credit amount below to decide
        // whether the credit is shrunk.
        decimal? recalculatedPayableAmount = d.PayableAmount != null ? (decimal)d.PayableAmount : default(decimal?);

        // A MemberId of 0 stands for no member: no wallet deduction, member log, spend tracking or
        // client push happens for it.
        int memberId = d.MemberId != null ? (int)d.MemberId : 0;
        // Example: 5 balance plus 2 bonus plus 3 time balance gives 10, logged as one wallet-use
        // entry.
        decimal totalMixedDeduct = balanceToDeduct + bonusToDeduct + timeBalanceToDeduct;

        // Only an open credit is settled, so a repeated or stale request takes no wallet funds.
        var creditToPay = _db.GetTimeCreditById(creditId);
        if (creditToPay == null || creditToPay.IsPaid || creditToPay.IsVoided)
        {
            await SendError(admin, "Time credit not found or already settled.");
            return;
        }

        if (memberId > 0)
        {
            // Each wallet source is debited separately and only when its amount is positive, so
            // zero or negative inputs take nothing.
            if (balanceToDeduct > 0) _db.DeductBalance(memberId, balanceToDeduct);
            if (bonusToDeduct > 0) _db.ConsumeBonusCredit(memberId, bonusToDeduct, false);
            if (timeBalanceToDeduct > 0) _db.DeductTimeBalance(memberId, timeBalanceToDeduct);

            if (totalMixedDeduct > 0)
            {
                _db.AddLog(new ActivityLog
                {
                    EmployeeId = admin.Employee?.Id,
                    EmployeeName = ResolveEmployeeName(admin.Employee?.Id),
                    MemberId = memberId,
                    MemberUsername = ResolveMemberUsername(memberId),
                    LogType = LogType.Financial,
                    Action = "balance_used_credit",
                    Details = $"Time Credit {creditId} | {MoneyFormatter.Format(totalMixedDeduct, LoadCurrency())}",
                    IsFinancial = true,
                    Cost = totalMixedDeduct,
                    UserBalance = _db.GetMemberBalance(memberId),
                    IpAddress = admin.IpAddress
                });
            }
        }

        // The credit is read again here, and once more after shrinking, so the billable amount
        // used below is the stored value after any change.
        var existingTimeCredit = _db.GetTimeCreditById(creditId);
        // Example: a stored amount of 20 with a payable amount of 15 shrinks the credit; a payable
        // amount of 20 or more leaves it as is.
        if (existingTimeCredit != null && recalculatedPayableAmount.HasValue && recalculatedPayableAmount.Value < existingTimeCredit.Amount)
        {
            _db.ShrinkTimeCreditToUsed(creditId);
            existingTimeCredit = _db.GetTimeCreditById(creditId);
        }

        // The payment record keeps the employee username, or an empty string without an employee,
        // and the split across the three wallet sources.
        _db.MarkTimeCreditPaid(creditId, admin.Employee?.Username ?? "", paymentMethodId, balanceToDeduct, bonusToDeduct, timeBalanceToDeduct);

        if (existingTimeCredit != null)
        {
            string currency = LoadCurrency();
            decimal billableAmount = existingTimeCredit.Amount;
            // The share not covered by the wallet, e.g. 15 billable minus 10 from the wallet
            // leaves 5 paid by the method.
            decimal walletDeduct = billableAmount - balanceToDeduct - bonusToDeduct - timeBalanceToDeduct;
            PaymentType? primaryPaymentType = null;
            string methodName;

            // A positive method id takes its label and type from the configured method; otherwise
            // the label lists the wallet sources used, such as "Time Credit + Balance", and the
            // type is Balance.
            if (paymentMethodId is > 0)
            {
                var (paymentType, kind, name) = ResolvePaymentDisplay(paymentMethodId.Value);
                primaryPaymentType = paymentType;
                methodName = name;
            }
            else
            {
                List<string> walletParts = new();
                if (timeBalanceToDeduct > 0) walletParts.Add("Time Credit");
                if (bonusToDeduct > 0) walletParts.Add("Bonus Credit");
                if (balanceToDeduct > 0) walletParts.Add("Balance");
                primaryPaymentType = PaymentType.Balance;
                methodName = walletParts.Count > 0 ? string.Join(" + ", walletParts) : "Balance";
            }

            // The suffix is added only for a mixed payment, where both the method and the wallet
            // covered a part, so the log shows each share.
            string mixedSuffix = walletDeduct > 0 && (balanceToDeduct + bonusToDeduct + timeBalanceToDeduct) > 0
            ? $" | {MoneyFormatter.Format(walletDeduct, currency)} via {methodName} + {MoneyFormatter.Format(balanceToDeduct + bonusToDeduct + timeBalanceToDeduct, currency)} credit"
            : "";

            _db.AddLog(new ActivityLog
            {
                EmployeeId = admin.Employee?.Id,
                EmployeeName = ResolveEmployeeName(admin.Employee?.Id),
                MemberId = memberId > 0 ? memberId : default(int?),
                MemberUsername = memberId > 0 ? ResolveMemberUsername(memberId) : "",
                LogType = LogType.Financial,
                Action = "time_credit_paid",
                Details = $"Time Credit {creditId}: {MoneyFormatter.Format(billableAmount, currency)} via {methodName}{mixedSuffix}",
                IsFinancial = true,
                Cost = billableAmount,
                UserBalance = memberId > 0 ? _db.GetMemberBalance(memberId) : default(decimal?),
                PaymentMethod = primaryPaymentType,
                Note = methodName,
                IsPaid = true,
                PaidDateTime = DateTime.Now,
                IpAddress = admin.IpAddress
            });
        }

        decimal milestoneBonus = 0;
        // Spend and cashback count only the part a payment method covered, and only with a member
        // and a known credit; a credit paid fully from the wallet adds nothing.
        if (paymentMethodId is > 0 && existingTimeCredit != null && memberId > 0)
        {
            decimal cashPaid = existingTimeCredit.Amount - balanceToDeduct - bonusToDeduct - timeBalanceToDeduct;
            if (cashPaid > 0)
            {
                _db.IncrementMemberTotalSpent(memberId, cashPaid);
                // The milestone bonus goes to the balance push below and stays 0 when nothing was
                // paid by a method.
                milestoneBonus = _db.ApplyCashbackAndMilestones(memberId, cashPaid, forProducts: false, applyCashback: true);
            }
        }

        if (memberId > 0)
        {
            // The pushes run after all writes, so they carry the final balances.
            await BroadcastMemberUpdateAsync(memberId);
            await PushMemberOffersToClientPCAsync(memberId);
            await PushMemberBalanceToClientPCAsync(memberId, milestoneBonus);
        }

        await SendOk(admin, "Time credit marked as paid.");
    }

    /// <summary>
    /// The Admin sends CreditId, MemberId and Reason (AdminService.Smart).
    /// </summary>
    private async Task HandleVoidTimeCredit(ConnectedClient admin, NetworkMessage msg)
    {
        dynamic d = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int creditId = (int)d.CreditId;
        int memberId = d.MemberId != null ? (int)d.MemberId : 0;
        string reason = d.Reason != null ? (string)d.Reason : "";

        // The data layer returns the amounts given back to balance, bonus and time balance; the
        // fourth value is discarded.
        var (returnedBalance, returnedBonus, returnedTimeBalance, _) =
            _db.VoidTimeCredit(creditId, admin.Employee?.Username ?? "admin");

        string currency = LoadCurrency();
        // The logged cost is 0, and the reason is appended only when it is not empty.
        LogActivity(admin.Employee?.Id, "time_credit_voided",
            $"Time Credit {creditId} voided | Returned: {MoneyFormatter.Format(returnedBalance, currency)} balance, {MoneyFormatter.Format(returnedBonus, currency)} bonus, {MoneyFormatter.Format(returnedTimeBalance, currency)} time credit"
            + (string.IsNullOrEmpty(reason) ? "" : $" | Reason: {reason}"),
            0, memberId > 0 ? memberId : default(int?), admin.IpAddress, LogType.Financial);

        if (memberId > 0)
        {
            await BroadcastMemberUpdateAsync(memberId);
            await PushMemberBalanceToClientPCAsync(memberId, returnedBalance);
        }

        await SendOk(admin, "Time credit voided.");
    }
}
