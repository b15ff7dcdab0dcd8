/*
 * Voids one product line in a member's session. The handler reads the ids and an optional reason
 * from the JSON payload and loads the product before the void. A non-full-access employee may be
 * refused by their void limit. When the product was not already void, the handler reverses spend
 * and cashback for paid lines, refunds the recorded balance/bonus split and logs the refund. Every
 * request that passes the limit check is logged, rebroadcast and answered with OK plus the
 * refreshed session.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Serilog;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleVoidProductAsync(NetworkMessage msg, ConnectedClient client)
    {
        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        // A missing ProductId or MemberId makes these casts throw, so the handler stops before any
        // change.
        int productId = (int)p.ProductId;
        int memberId  = (int)p.MemberId;
        string reason = p.Reason != null ? (string)p.Reason : "";

        string employeeName = ResolveEmployeeName(client.Employee?.Id);

        // Fetch product before voiding — needed for the limit check and refund logic
        var session = _db.GetUserSessionData(memberId);
        var product = session?.Products.FirstOrDefault(x => x.Id == productId);

        // ── Spending limit check ─────────────────────────────────────────────
        var empEarly = client.Employee;
        // The cap applies only to an employee without full access and with a limit of zero or
        // more; a negative limit or no employee skips it. Example: limit 5.00 and a total of 7.50
        // is denied.
        if (empEarly != null && !empEarly.IsFullAccess && empEarly.MaxVoidableProductAmount >= 0)
        {
            if (product == null)
            {
                await SendError(client, "Void denied: product not found in this member's session.");
                return;
            }

            decimal earlyAmount = product.TotalPrice;
            if (earlyAmount > empEarly.MaxVoidableProductAmount)
            {
                string cur0 = LoadCurrency();
                await SendError(client, $"Void denied: product cost {MoneyFormatter.Format(earlyAmount, cur0)} exceeds your void limit of {MoneyFormatter.Format(empEarly.MaxVoidableProductAmount, cur0)}.");
                return;
            }
        }

        // Determine before voiding so UI reflects the correct result
        bool willHardRemove = product?.IsVoid ?? true;

        _db.VoidProduct(productId, client.Employee?.Id, employeeName);

        // Subtract voided product cost from member's total lifetime spend
        if (product != null && !willHardRemove && product.IsPaid && product.PaymentMethodId > 0)
        {
            _db.DecrementMemberTotalSpent(memberId, product.TotalPrice);
            _db.ReverseCashbackForProductVoid(memberId, product.TotalPrice);
        }

        // Refund payment split to member balance and bonus
        if (product != null && !willHardRemove)
        {
            // Example: a split of 3.00 balance and 2.00 bonus credits 3.00 to the balance and
            // creates a 2.00 bonus usable only on products, for a total of 5.00.
            var (balRef, bonRef) = _db.GetProductPaymentSplit(productId);
            decimal totalRef = balRef + bonRef;

            if (balRef > 0) _db.AddBalance(memberId, balRef);
            if (bonRef > 0) _db.CreateVoidRefundBonus(
                memberId, bonRef,
                appliesToSessions: false,
                appliesToProducts: true,
                note: "Voiding Refund",
                employeeId: client.Employee?.Id);

            // The refund log is written only when something was refunded.
            if (totalRef > 0)
                _db.AddLog(new ActivityLog
                {
                    EmployeeId     = client.Employee?.Id,
                    EmployeeName   = employeeName,
                    MemberId        = memberId,
                    MemberUsername  = ResolveMemberUsername(memberId),
                    LogType        = LogType.Member,
                    Action         = "void_refund",
                    Details        = $"Product {productId} voided — refunded {MoneyFormatter.Format(balRef, LoadCurrency())} balance" +
                                     $", {MoneyFormatter.Format(bonRef, LoadCurrency())} bonus",
                    IsFinancial    = true,
                    Cost           = totalRef,
                    UserBalance    = _db.GetMemberBalance(memberId),
                    IpAddress      = client.IpAddress
                });
        }

        // Uses the pre-void product details when found, else just the id.
        string who = product != null
            ? $"{product.Quantity}× {product.ProductName} @ {MoneyFormatter.Format(product.UnitPrice, LoadCurrency())} | by {employeeName}"
            : $"Product {productId} | by {employeeName}";
        if (!string.IsNullOrEmpty(reason)) who += $" — Reason: {reason}";
        _db.AddLog(new ActivityLog
        {
            EmployeeId     = client.Employee?.Id,
            EmployeeName   = employeeName,
            MemberId       = memberId,
            MemberUsername = ResolveMemberUsername(memberId),
            LogType        = LogType.Product,
            Action         = "product_voided",
            Details        = who,
            Cost           = product?.TotalPrice ?? 0,
            IpAddress      = client.IpAddress
        });

        // The session is re-read after the void so the reply reflects the new state.
        var updatedSession = _db.GetUserSessionData(memberId);
        await BroadcastMemberUpdateAsync(memberId);
        await PushMemberBalanceToClientPCAsync(memberId);
        if (!willHardRemove)
            BroadcastProductStockToAdminsAsync(_db.GetSessionProducts(product!.SessionId).First(x => x.Id == productId).ProductId);
        await SendOk(client, "Product voided.");
        await SendTo(client, NetworkMessage.Create(MessageType.UserSessionData, updatedSession!));
    }
}
