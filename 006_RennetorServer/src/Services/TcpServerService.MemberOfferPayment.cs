/*
 * Handles admin requests that void a member's offer or mark it paid, plus two read-only requests
 * for pending gift requests and offer analytics. The void and pay handlers follow the same path.
 * They parse the JSON payload, load the offer and stop with an error if it is missing, then update
 * the stored offer and balances and write a financial activity log. Finally they push refreshed
 * member data to admin views and the member's client PC, then send the caller the member's offer
 * list followed by an OK message. Employee identity comes from the connected client and may be
 * absent.
 */
using System.Linq;
using System.Net.Sockets;
using Rennetor.Server.Data;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Serilog;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    /// <summary>
    /// Voids an offer by id. The optional reason becomes an empty string when absent and is only
    /// appended to the log details when non-empty.
    /// </summary>
    private async Task HandleVoidMemberOffer(ConnectedClient client, NetworkMessage msg)
    {
        dynamic req      = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int    offerId   = (int)    req.MemberOfferId;
        string? reason   = req.Reason != null ? (string?)req.Reason : "";

        var mo = _db.GetMemberOfferById(offerId);
        if (mo is null) { await SendError(client, "Offer not found."); return; }

        int    memberId  = mo.MemberId;

        string voidedBy = ResolveEmployeeName(client.Employee?.Id);
        // A client without an employee is recorded as employee id 0, while the name comes from
        // ResolveEmployeeName.
        _db.VoidMemberOffer(offerId, client.Employee?.Id ?? 0, voidedBy);

        // Only a bonus-charge offer with unused bonus left has that remainder taken back from the
        // member's bonus balance. For example, 5 remaining of a 20 bonus deducts 5, and the log is
        // then financial with a cost of 5.
        bool reversedBonus = mo.OfferType == OfferType.BonusCharge && mo.BonusRemaining > 0;
        if (reversedBonus)
            _db.DeductMemberBonusBalance(memberId, mo.BonusRemaining);

        // Resolve payment display for the log entry
        string payMethodName = "";
        PaymentType? logPayType = null;
        // A paid offer with a method id shows that method's name and type. A paid offer without
        // one shows "Balance" and an unpaid one shows a dash, and in both cases the log's payment
        // type stays null.
        if (mo.IsPaid && mo.PaymentMethodId > 0)
        {
            var (type, _, name) = ResolvePaymentDisplay((int)mo.PaymentMethodId);
            logPayType        = type;
            payMethodName     = name;
        }
        else payMethodName = mo.IsPaid ? "Balance" : "—";

        _db.GetOfferPackageById(mo.OfferPackageId);

        // The balance snapshot in this entry is read after the bonus deduction, so it reflects the
        // reversal.
        _db.AddLog(new ActivityLog
        {
            EmployeeId    = client.Employee?.Id,
            EmployeeName  = voidedBy,
            MemberId      = memberId,
            MemberUsername= ResolveMemberUsername(memberId),
            LogType       = LogType.Financial,
            Action        = "offer_voided",
            Details       = $"Offer '{mo.OfferPackageName}' voided by {voidedBy}" +
                            (reversedBonus ? $" — reversed {Rennetor.Shared.Helpers.MoneyFormatter.Format(mo.BonusRemaining, LoadCurrency())} bonus" : $" — paid via {payMethodName}") +
                            (string.IsNullOrEmpty(reason) ? "" : $" — Reason: {reason}"),
            IsFinancial   = reversedBonus,
            Cost          = reversedBonus ? mo.BonusRemaining : 0,
            PaymentMethod = logPayType,
            Note          = logPayType.HasValue ? payMethodName : null,
            UserBalance   = reversedBonus ? (decimal?)_db.GetMemberBalance(memberId) : null,
            IpAddress     = client.IpAddress
        });

        // Push UI updates to admin + member's client PC
        await BroadcastMemberUpdateAsync(memberId);
        await PushMemberOffersToClientPCAsync(memberId);
        // The client PC is told the balance changed by minus the reversed bonus amount.
        if (reversedBonus)
            await PushMemberBalanceToClientPCAsync(memberId, -mo.BonusRemaining);

        await SendTo(client, NetworkMessage.Create(
            MessageType.MemberOfferList,
            _db.GetMemberOffers(memberId)));
        await SendOk(client, $"Offer '{mo.OfferPackageName}' voided.");
    }

    /// <summary>
    /// Marks an unpaid offer as paid. An already paid offer is rejected before any wallet change
    /// happens.
    /// </summary>
    private async Task HandleMarkOfferPaid(ConnectedClient client, NetworkMessage msg)
    {
        dynamic req = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int memberOfferId   = (int) req.MemberOfferId;
        int paymentMethodId = (int) req.PaymentMethodId;

        var mo = _db.GetMemberOfferById(memberOfferId);
        if (mo is null)   { await SendError(client, "Offer not found."); return; }
        if (mo.IsPaid)    { await SendError(client, "Offer already paid."); return; }

        // BalanceToDeduct is optional and defaults to zero. When positive, it is taken from the
        // member's wallet first, and the same amount is then passed to MarkOfferPaid.
        decimal balanceToDeduct = req.BalanceToDeduct != null ? (decimal) req.BalanceToDeduct : 0m;

        // Deduct from member wallet if paying via Balance.
        if (balanceToDeduct > 0)
            _db.DeductBalance(mo.MemberId, balanceToDeduct);

        string employeeName = ResolveEmployeeName(client.Employee?.Id);
        _db.MarkOfferPaid(memberOfferId, paymentMethodId, employeeName, balanceToDeduct);

        // A method id of zero or less is logged as a Balance payment without looking up any
        // payment method.
        var (payType, _, payName) = paymentMethodId > 0
            ? ResolvePaymentDisplay(paymentMethodId)
            : (PaymentType.Balance, "", "Balance");

        // The logged cost is always the offer's assigned price, however much of it came from the
        // wallet.
        _db.AddLog(new ActivityLog
        {
            EmployeeId    = client.Employee?.Id,
            EmployeeName  = employeeName,
            MemberId      = mo.MemberId,
            MemberUsername= ResolveMemberUsername(mo.MemberId),
            LogType       = LogType.Financial,
            Action        = "offer_paid",
            Details       = $"Offer '{mo.OfferPackageName}' marked paid by {employeeName} via {payName}",
            IsFinancial   = true,
            Cost          = mo.AssignedPrice,
            PaymentMethod = payType,
            Note          = payName,
            IsPaid        = true,
            PaidDateTime  = DateTime.Now,
            IpAddress     = client.IpAddress
        });

        // Push UI updates to admin + member's client PC
        await BroadcastMemberUpdateAsync(mo.MemberId);
        await PushMemberOffersToClientPCAsync(mo.MemberId);

        await SendTo(client, NetworkMessage.Create(
            MessageType.MemberOfferList,
            _db.GetMemberOffers(mo.MemberId)));
        await SendOk(client, $"Offer '{mo.OfferPackageName}' marked as paid.");
    }

    private async Task HandleGetGiftRequests(ConnectedClient client)
    {
        // Takes no payload and sends the pending gift requests as returned by the data layer.
        await SendTo(client, NetworkMessage.Create(
            MessageType.GiftRequestList,
            _db.GetPendingGiftRequests()));
    }

    private async Task HandleGetOfferAnalytics(ConnectedClient client)
    {
        await SendTo(client, NetworkMessage.Create(
            MessageType.OfferAnalyticsData,
            _db.GetOfferAnalytics()));
    }
}
