/*
 * Settles a member's product order: it reads the amounts from a JSON payload and refuses a product
 * that is already paid or voided. It then deducts wallet balance and bonus credit, marks the
 * product paid, and credits any cash part toward spending totals and cashback. Activity logs are
 * written, and updates go to staff and the member's PC before the caller gets the refreshed
 * session. Session data is read again after the product is marked paid, so the logs and the reply
 * show the paid state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Serilog;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    /// <summary>
    /// Handles one product payment request. Wallet deductions happen before the product is marked
    /// paid, and both happen before any logging or broadcasting.
    /// </summary>
    private async Task ProcessProductTransactAsync(NetworkMessage msg, ConnectedClient client)
    {
        // The required ids are cast straight from the dynamic payload. The three deduction amounts
        // fall back to 0 when absent.
        dynamic data = JsonConvert.DeserializeObject<object>(msg.Payload)!;
        int productId = (int)data.ProductId;
        int paymentMethodId = (int)data.PaymentMethodId;   // 0 = balance only
        int memberId = (int)data.MemberId;
        decimal balanceToDeduct = data?.BalanceToDeduct  != null ? (decimal)data.BalanceToDeduct  : 0;
        decimal bonusToDeduct   = data?.BonusToDeduct    != null ? (decimal)data.BonusToDeduct    : 0;
        decimal discountToDeduct= data?.DiscountToDeduct != null ? (decimal)data.DiscountToDeduct : 0;

        // A product already paid or voided is not settled again, so a repeated request takes no
        // wallet funds.
        if (_db.GetUserSessionData(memberId)?.Products.FirstOrDefault(p => p.Id == productId) is { IsPaid: true } or { IsVoid: true })
        {
            await SendError(client, "Product already paid or voided.");
            return;
        }

        // Charge balance + bonus credit
        decimal totalCharged = balanceToDeduct + bonusToDeduct;
        // Each wallet source is touched only for a positive amount, so zero or negative amounts
        // take nothing from the member.
        if (balanceToDeduct > 0) _db.DeductBalance(memberId, balanceToDeduct);
        if (bonusToDeduct   > 0) _db.ConsumeBonusCredit(memberId, bonusToDeduct, forProducts: true);

        // Mark the product as paid
        string? empName = ResolveEmployeeName(client.Employee?.Id);
        // The discount, balance and bonus figures are stored with the product, and the product is
        // attributed to the connected employee when there is one.
        _db.MarkProductPaid(productId, paymentMethodId, client.Employee?.Id, empName, discountToDeduct, balanceToDeduct, bonusToDeduct);

        // Fetch product details after updating order status
        var session = _db.GetUserSessionData(memberId);
        var prod    = session?.Products.FirstOrDefault(p => p.Id == productId);

        // Credit total spent and fire membership cashback/milestones
        decimal totalBonusEarned = 0;
        // Only a non-balance payment method counts as cash toward spending and cashback. For
        // example, TotalPrice 20 with balance 5, bonus 3 and discount 2 leaves cashPaid 10, which
        // is added to total spent and passed to cashback.
        if (paymentMethodId > 0 && prod != null)
        {
            // Cash paid = prod.TotalPrice - balanceToDeduct - bonusToDeduct - discountToDeduct
            decimal cashPaid = prod.TotalPrice - balanceToDeduct - bonusToDeduct - discountToDeduct;
            // A fully covered or over-deducted product gives a cashPaid of zero or less, so
            // nothing is credited and no bonus is earned.
            if (cashPaid > 0)
            {
                _db.IncrementMemberTotalSpent(memberId, cashPaid);
                totalBonusEarned = _db.ApplyCashbackAndMilestones(memberId, cashPaid, forProducts: true, applyCashback: true);
            }
        }

        // If the product cannot be found after the update, the details fall back to its id.
        string productDetails = prod != null
            ? $"{prod.Quantity}× {prod.ProductName} @ {MoneyFormatter.Format(prod.UnitPrice, LoadCurrency())} = {MoneyFormatter.Format(prod.TotalPrice, LoadCurrency())} | by {empName}"
            : $"Product {productId} | by {empName}";

        // Build informative Note for Purchase tab (e.g. "Bonus Credit + Balance")
        string memberName = ResolveMemberUsername(memberId);
        PaymentType? productPayMethod;
        string? productPayNote;
        // A real payment method shows its display name in the note. Balance-only payments build a
        // note such as "Bonus Credit + Balance", or plain "Balance" when neither amount is
        // positive.
        if (paymentMethodId > 0)
        {
            // Use existing paid payment — show its method name as the note
            var (payType, _, displayName) = ResolvePaymentDisplay(paymentMethodId);
            productPayMethod = payType;
            productPayNote   = displayName;
        }
        else
        {
            // Balance-only payment — build composite note: "Bonus Credit + Balance"
            var parts = new List<string>();
            if (bonusToDeduct   > 0) parts.Add("Bonus Credit");
            if (balanceToDeduct > 0) parts.Add("Balance");
            productPayMethod = PaymentType.Balance;
            productPayNote   = parts.Count > 0 ? string.Join(" + ", parts) : "Balance";
        }

        // The product log always records the full TotalPrice as cost. The separate balance log
        // below records only the wallet amount charged.
        _db.AddLog(new ActivityLog
        {
            EmployeeId     = client.Employee?.Id,
            EmployeeName   = empName,
            MemberId       = memberId,
            MemberUsername = memberName,
            LogType        = Shared.Models.LogType.Product,
            Action         = "product_paid",
            Details        = productDetails,
            Cost           = prod?.TotalPrice ?? 0,
            IpAddress      = client.IpAddress,
            IsFinancial    = true,
            PaymentMethod  = productPayMethod,
            Note           = productPayNote,
            IsPaid         = true,
        });

        // Separate Balance log if balance or bonus credit was used
        if (totalCharged > 0)
            _db.AddLog(new ActivityLog
            {
                EmployeeId     = client.Employee?.Id,
                EmployeeName   = empName,
                MemberId       = memberId,
                MemberUsername = ResolveMemberUsername(memberId),
                LogType        = Shared.Models.LogType.Financial,
                Action         = "balance_used_product",
                Details        = prod != null
                    ? $"{prod.Quantity}× {prod.ProductName} = {MoneyFormatter.Format(totalCharged, LoadCurrency())}"
                    : $"Product {productId}",
                IsFinancial    = true,
                Cost           = totalCharged,
                UserBalance    = _db.GetMemberBalance(memberId),
                IpAddress      = client.IpAddress
            });

        // Staff views and the member's offers are refreshed first. The PC then gets a balance
        // delta of the earned bonus minus the balance deducted; for example, 5 deducted and 1
        // earned pushes -4.
        await BroadcastMemberUpdateAsync(memberId);
        await PushMemberOffersToClientPCAsync(memberId);

        // Push the balance change to the member's PC
        await PushMemberBalanceToClientPCAsync(memberId, -balanceToDeduct + totalBonusEarned);

        await SendOk(client, "Product paid.");
        // Sends the session fetched after marking paid, so the client sees the product as settled.
        await SendTo(client, NetworkMessage.Create(MessageType.UserSessionData, session, ""));
    }
}
