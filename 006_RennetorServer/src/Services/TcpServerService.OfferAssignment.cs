/*
 * Assigns an offer package to a member at a client's request. It reads member, package and
 * optional payment method ids from the JSON payload and has the database record the assignment,
 * turning negative results into error replies. On success it writes one activity log entry: a free
 * addition when the price is zero or below, or a purchase with payment type and tax otherwise. It
 * then refreshes other views and the member's client PC, and replies with the member's full offer
 * list and a confirmation.
 */
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        private async Task HandleAssignOfferToMember(ConnectedClient client, NetworkMessage msg)
        {
            try
            {
                var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                int memberId = (int)data.MemberId;
                int offerPackageId = (int)data.OfferPackageId;
                // A missing PaymentMethodId becomes -1. Later steps read -1 as complimentary, 0 as
                // pay later, and any positive value as a configured payment method.
                int paymentMethodId = data.PaymentMethodId != null ? (int)data.PaymentMethodId : -1;

                // The package is read before assigning so its name, price and type are available
                // for the log and the pushes. It may be null, so later uses check for that.
                var offer = _db.GetOfferPackageById(offerPackageId);

                int result = _db.AssignOfferToMember(
                    memberId, 
                    offerPackageId, 
                    paymentMethodId, 
                    client.Employee?.Id);

                // -2 is tested first so the offer-limit message is not replaced by the general
                // not-found message below.
                if (result == -2)
                {
                    await SendError(client, "Member has reached their active offer limit.");
                    return;
                }

                // Any failure returns before logging or notifying, so nothing is recorded for a
                // rejected assignment.
                if (result < 0)
                {
                    await SendError(client, "Offer package not found or inactive.");
                    return;
                }

                // Activity log
                if (offer != null && offer.Price <= 0)
                {
                    string empName = ResolveEmployeeName(client.Employee?.Id);
                    // Non-bonus offers show their percent and lowercased type name. Bonus-charge
                    // offers show the formatted amount followed by "bonus".
                    string offerValue = offer.Type != OfferType.BonusCharge
                        ? $"{offer.PercentValue}% {offer.Type.ToString().ToLower()}"
                        : $"{MoneyFormatter.Format(offer.AmountValue, LoadCurrency())} bonus";
                    _db.AddLog(new ActivityLog
                    {
                        EmployeeId = client.Employee?.Id,
                        EmployeeName = empName,
                        MemberId = memberId,
                        MemberUsername = ResolveMemberUsername(memberId),
                        LogType = LogType.Financial,
                        Action = "offer_added",
                        Details = $"Offer '{offer.Name}' ({offerValue}) added (free) by {empName}",
                        IpAddress = client.IpAddress
                    });
                }

                if (offer != null && offer.Price > 0)
                {
                    string empName = ResolveEmployeeName(client.Employee?.Id);
                    string paymentTypeLabel;
                    PaymentType paymentType;
                    // These branches pick the payment type and the label used in both Details and
                    // Note.
                    if (paymentMethodId == 0)
                    {
                        paymentType = PaymentType.Debt;
                        paymentTypeLabel = "Pay Later";
                    }
                    else if (paymentMethodId > 0)
                    {
                        var (pType, _, pName) = ResolvePaymentDisplay(paymentMethodId);
                        paymentType = pType;
                        paymentTypeLabel = pName;
                    }
                    else
                    {
                        paymentType = PaymentType.Complimentary;
                        paymentTypeLabel = "Free";
                    }

                    string currency = LoadCurrency();
                    string offerValue = offer.Type != OfferType.BonusCharge
                        ? $"{offer.PercentValue}% {offer.Type.ToString().ToLower()}"
                        : $"{MoneyFormatter.Format(offer.AmountValue, currency)} bonus";
                    var taxCfg    = _db.GetTaxSettings();
                    // ApplySession yields the charged total and its tax. If the total exceeds the
                    // price, tax was added on top: price 10, total 12 gives "(+2 tax)". Otherwise
                    // the tax is already inside the price. Zero tax adds no note.
                    var (total, tax) = taxCfg.ApplySession(offer.Price);
                    string taxNote = tax <= 0
                        ? ""
                        : total > offer.Price
                            ? $" (+{MoneyFormatter.Format(tax, currency)} tax)"
                            : $" (incl. {MoneyFormatter.Format(tax, currency)} tax)";
                    // Only the complimentary case (-1) is logged as non-financial with zero cost.
                    // Only pay later (0) is marked unpaid, which leaves a debt open.
                    _db.AddLog(new ActivityLog
                    {
                        EmployeeId = client.Employee?.Id,
                        EmployeeName = empName,
                        MemberId = memberId,
                        MemberUsername = ResolveMemberUsername(memberId),
                        LogType = LogType.Financial,
                        Action = "offer_purchase",
                        Details = $"Offer '{offer.Name}' ({offerValue}) — {MoneyFormatter.Format(total, currency)} via {paymentTypeLabel}{taxNote}",
                        Note = paymentTypeLabel,
                        IsFinancial = paymentMethodId != -1,
                        Cost = paymentMethodId == -1 ? 0m : total,
                        PaymentMethod = paymentType,
                        IsPaid = paymentMethodId != 0,
                        IpAddress = client.IpAddress
                    });
                }

                // These updates run whatever the price, once the assignment has succeeded.
                await BroadcastMemberUpdateAsync(memberId);
                await PushMemberOffersToClientPCAsync(memberId);
                // The balance is pushed only for bonus-charge offers with a positive amount.
                if (offer?.Type == OfferType.BonusCharge && offer.AmountValue > 0)
                    await PushMemberBalanceToClientPCAsync(memberId, offer.AmountValue);

                var allOffers = _db.GetMemberOffers(memberId);
                await SendTo(client, NetworkMessage.Create(MessageType.MemberOfferList, allOffers));
                // Falls back to the package id when the package could not be read.
                await SendOk(client, $"Offer '{offer?.Name ?? offerPackageId.ToString()}' assigned.");
            }
            catch (Exception ex)
            {
                // A missing or non-numeric MemberId or OfferPackageId fails its cast and is
                // reported here.
                await SendError(client, $"Assign offer error: {ex.Message}");
            }
        }
    }
}
