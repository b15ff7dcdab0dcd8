/*
 * Handles gift requests, in which a member asks to pass one of their active offer packages to
 * another member and a staff client approves or rejects it. A submit checks the giver's session on
 * the requesting PC, the package, the recipient and ownership, then stores the request and
 * notifies every connected admin client. Approval re-checks the source offer and the recipient's
 * cap, transfers the offer, moves any unspent bonus, marks the request approved, logs it and
 * pushes refreshed offers and balances to both members. Rejection only records the decision and
 * reason, and both staff actions reply with the current pending list.
 */
using System.Net.Sockets;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Serilog;
using Newtonsoft.Json;
using Rennetor.Shared.Helpers;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
 private async Task HandleSubmitGiftRequest(ConnectedClient client, NetworkMessage msg)
{
    dynamic payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
    int fromMemberId = (int)payload.FromMemberId;
    int packageId    = (int)payload.OfferPackageId;
    // ToUsername may be absent or null, in which case it becomes an empty string and is refused by
    // the blank check below.
    string toUsername = ((string?)payload.ToUsername)?.Trim() ?? "";

    // The giver is the member whose session runs on this PC.
    if (_sessionService.GetActiveSession(client.ComputerId)?.Session.MemberId != fromMemberId)
    { await SendError(client, "No active member session."); return; }

    var offerPkg = _db.GetOfferPackageById(packageId);
    if (offerPkg == null) { await SendError(client, "Offer package not found."); return; }

    if (string.IsNullOrWhiteSpace(toUsername)) { await SendError(client, "Enter a destination username."); return; }
    var toMember = _db.GetMemberByUsername(toUsername);
    if (toMember == null) { await SendError(client, $"Member '{toUsername}' not found."); return; }
    // Ids are compared rather than usernames, so differently cased or padded input that resolves
    // to the giver is still refused.
    if (toMember.Id == fromMemberId) { await SendError(client, "You cannot gift an offer to yourself."); return; }

    // validate source owns this offer
    var srcOffer = _db.GetActiveMemberOffers(fromMemberId).Any(o => o.OfferPackageId == packageId && o.SourceCashbackMemberOfferId == null);
    // Only offers with no SourceCashbackMemberOfferId count, so offers linked to a cashback source
    // cannot be gifted.
    if (!srcOffer) { await SendError(client, "Offer not found in your active offers."); return; }

    var req = new GiftRequest
    {
        FromMemberId     = fromMemberId,
        ToMemberId       = toMember.Id,
        OfferPackageId   = packageId,
        OfferPackageName = offerPkg.Name
    };
    // The stored id is set on the request before broadcasting, so admin clients receive an id they
    // can later approve or reject.
    req.Id = _db.AddGiftRequest(req);

    // notify all online admins/employees
    List<ConnectedClient> snapshot;
    // The list is copied under the lock so the awaited sends below run without holding it and
    // cannot be disturbed by clients joining or leaving.
    lock (_adminLock) snapshot = new List<ConnectedClient>(_adminClients);
    foreach (var c in snapshot)
        await SendTo(c, NetworkMessage.Create(MessageType.GiftRequestNotify, req));

    await SendOk(client, "Gift request submitted.");
}

private async Task HandleApproveGiftRequest(ConnectedClient client, NetworkMessage msg)
{
    dynamic payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
    int requestId = (int)payload.GiftRequestId;

    var req = _db.GetGiftRequestById(requestId);
    if (req == null) { await SendError(client, "Gift request not found."); return; }

    // verify offer still exists on source
    var srcOffer = _db.GetActiveMemberOffers(req.FromMemberId).FirstOrDefault(o => o.OfferPackageId == req.OfferPackageId && o.SourceCashbackMemberOfferId == null);
    // If the giver holds several matching offers, the first one returned is the one transferred.
    if (srcOffer == null) { await SendError(client, "Source member no longer has this active offer."); return; }

    // check recipient offer cap
    var (maxActiveOffers, toActiveCount) = _db.GetActiveOfferCap(req.ToMemberId);
    // A cap of -1 means unlimited; with a cap of 3 and 3 active offers the recipient is refused.
    if (maxActiveOffers != -1 && toActiveCount >= maxActiveOffers)
    { await SendError(client, "Recipient has reached their active offer limit."); return; }

    // transfer offer to recipient
    var ok = _db.TransferMemberOffer(srcOffer.Id, req.ToMemberId);
    if (!ok) { await SendError(client, "Failed to transfer offer."); return; }

    // move unspent bonus from source to recipient
    bool isBonusOffer = srcOffer.OfferType == OfferType.BonusCharge && srcOffer.BonusRemaining > 0;
    // This runs only after the transfer succeeded; for example an offer with 5.00 bonus remaining
    // takes 5.00 from the giver's bonus balance and adds 5.00 to the recipient's.
    if (isBonusOffer)
    {
        _db.DeductMemberBonusBalance(req.FromMemberId, srcOffer.BonusRemaining);
        _db.AddMemberBonusBalance(req.ToMemberId,    srcOffer.BonusRemaining);
    }

    // A client with no employee attached is recorded as approver id 0.
    _db.ApproveGiftRequest(requestId, client.Employee?.Id ?? 0);

    string approverName = ResolveEmployeeName(client.Employee?.Id);
    // Names stored on the request are preferred; a blank one is looked up by member id.
    string fromName     = !string.IsNullOrWhiteSpace(req.FromMemberName) ? req.FromMemberName : ResolveMemberUsername(req.FromMemberId);
    string toName       = !string.IsNullOrWhiteSpace(req.ToMemberName)   ? req.ToMemberName   : ResolveMemberUsername(req.ToMemberId);

    _db.AddLog(new ActivityLog
    {
        EmployeeId   = client.Employee?.Id,
        EmployeeName = approverName,
        MemberId     = req.ToMemberId,
        MemberUsername = ResolveMemberUsername(req.ToMemberId),
        LogType      = LogType.Financial,
        Action       = "gift_approved",
        Details      = $"Offer '{req.OfferPackageName}' transferred from {fromName} to {toName} by {approverName}"
                       + (isBonusOffer ? $" — moved {MoneyFormatter.Format(srcOffer.BonusRemaining, LoadCurrency())} bonus" : ""),
        IsFinancial  = isBonusOffer,
        Cost         = isBonusOffer ? srcOffer.BonusRemaining : 0m,
        UserBalance  = isBonusOffer ? _db.GetMemberBalance(req.ToMemberId) : null,
        IpAddress    = client.IpAddress
    });

    // refresh balance/offers on both source and destination PCs if online
    await BroadcastMemberUpdateAsync(req.FromMemberId);
    await BroadcastMemberUpdateAsync(req.ToMemberId);
    var sourceSession = _sessionService.GetActiveSessionByMemberId(req.FromMemberId);
    var destSession   = _sessionService.GetActiveSessionByMemberId(req.ToMemberId);
    // Offer lists and balances are sent to a PC only when that member currently has an active
    // session.
    if (sourceSession != null)
    {
        int pcNum = sourceSession.Session.ComputerNumber;
        SendToPC(pcNum, NetworkMessage.Create(MessageType.MemberOfferList, _db.GetMemberOffers(req.FromMemberId, 0, false)));
        await PushMemberBalanceToClientPCAsync(req.FromMemberId, 0m);
    }
    if (destSession != null)
    {
        int pcNum = destSession.Session.ComputerNumber;
        SendToPC(pcNum, NetworkMessage.Create(MessageType.MemberOfferList, _db.GetMemberOffers(req.ToMemberId, 0, false)));
        await PushMemberBalanceToClientPCAsync(req.ToMemberId, 0m);
    }

    // respond to approving admin with refreshed list
    await SendTo(client, NetworkMessage.Create(MessageType.GiftRequestList, _db.GetPendingGiftRequests()));
    await SendOk(client, "Gift request approved — offer transferred to recipient.");
}

private async Task HandleRejectGiftRequest(ConnectedClient client, NetworkMessage msg)
{
    dynamic payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
    int    requestId = (int)payload.GiftRequestId;
    string reason    = (string?)payload.Reason ?? "";

    var req = _db.GetGiftRequestById(requestId);
    if (req == null) { await SendError(client, "Gift request not found."); return; }

    // Unlike approval, no offer or ownership checks are made here, and an omitted reason is stored
    // as an empty string.
    _db.RejectGiftRequest(requestId, client.Employee?.Id ?? 0, reason);

    // respond to rejecting admin with refreshed list
    await SendTo(client, NetworkMessage.Create(MessageType.GiftRequestList, _db.GetPendingGiftRequests()));
    await SendOk(client, "Gift request rejected.");
}
}
