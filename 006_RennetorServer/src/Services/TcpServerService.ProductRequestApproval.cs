/*
 * Handles an admin's approval or decline of a member's product request. It resolves the request in
 * the database, then looks it up in the in-memory pending list under _requestLock, falling back to
 * stored requests. On approval it adds the product to the member's session, logs it, and may
 * record payment. It then tells the requesting PC the outcome, removes the request from the
 * pending list and replies to the admin.
 */
using System.Net.Sockets;
using Rennetor.Shared.Constants;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Rennetor.Server.Data;
using Serilog;
using Serilog.Events;
using Newtonsoft.Json;
using Rennetor.Shared.Helpers;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleApproveProductRequestAsync(NetworkMessage msg, bool accepted, ConnectedClient admin)
    {
        dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        // The payload must carry RequestId, while PaymentMethodId is optional.
        int reqId = (int)data.RequestId;
        // A missing PaymentMethodId becomes 0, which counts as having no payment method.
        int paymentMethodId = data.PaymentMethodId != null ? (int)data.PaymentMethodId : 0;
        bool hasPaymentMethod = paymentMethodId > 0;
        // payNow is true only for a Cash-type method; an unknown id returns null, so payNow is
        // false.
        bool payNow = hasPaymentMethod &&
                      _db.GetPaymentMethodById(paymentMethodId)?.Type == PaymentMethodType.Cash;

        // The request is resolved before the product is added, so a failed add resolves it a
        // second time as declined.
        _db.ResolveProductRequest(reqId, accepted, payNow);

        ProductRequest? req = null;
        lock (_requestLock)
            req = _pendingRequests.FirstOrDefault(r => r.Id == reqId);
        // When the id is not in the pending list, the stored requests are searched instead.
        req ??= _db.GetProductRequests(false).FirstOrDefault(r => r.Id == reqId);

        if (req != null)
        {
            if (accepted)
            {
                SessionProduct? sp = null;
                try
                {
                    // Resolve employee name BEFORE touching the database
                    string adminName = ResolveEmployeeName(admin.Employee?.Id);

                    // A request with no SessionId is added against session 0.
                    sp = _db.AddProductToSession(
                        req.SessionId ?? 0,
                        req.ProductId,
                        req.Quantity,
                        adminName,
                        null,
                        req.MemberId);

                    // Log after row is committed
                    _db.AddLog(new ActivityLog
                    {
                        EmployeeId        = admin.Employee?.Id,
                        EmployeeName      = adminName,
                        MemberId          = req.MemberId,
                        MemberUsername    = req.MemberId.HasValue ? ResolveMemberUsername(req.MemberId.Value) : "",
                        LogType           = LogType.Product,
                        Action            = "product_added",
                        Details           = $"{req.Quantity}× {sp.ProductName} @ {MoneyFormatter.Format(sp.UnitPrice, LoadCurrency())} = {MoneyFormatter.Format(sp.TotalPrice, LoadCurrency())} | via request",
                        Cost              = sp.TotalPrice,
                        ProductId         = req.ProductId,
                        ProductCount      = req.Quantity,
                        IpAddress         = admin.IpAddress
                    });
                }
                catch (Exception ex)
                {
                    Log($"[WARN] Failed to add product for request {reqId}: {ex.Message}");
                    // Nothing was added, so the request is stored, told and answered as declined.
                    accepted = false;
                    _db.ResolveProductRequest(reqId, false, false);
                }

                // sp stays null only when the add threw, so a failed add records no payment.
                if (sp != null && hasPaymentMethod && req.MemberId.HasValue)
                {
                    decimal cost = sp?.NetPrice ?? (req.UnitPrice * req.Quantity);
                    decimal netPrice = 0m;
                    // With Cash, the row's net price is deducted from the member's balance and
                    // recorded as netPrice (NetPrice 12.50 takes 12.50 off the balance). Any other
                    // method marks the row paid with netPrice 0.
                    if (payNow)
                    {
                        _db.DeductBalance(req.MemberId!.Value, cost);
                        netPrice = cost;
                    }
                    // Marks the added session row paid with the chosen method.
                    if (sp != null)
                        _db.MarkProductPaid(sp.Id, paymentMethodId,
                            admin.Employee?.Id, ResolveEmployeeName(admin.Employee?.Id), sp.DiscountApplied, netPrice, 0);
                }

                // This runs even after a failed add, so the member's clients are refreshed after
                // any approval attempt.
                if (req.MemberId.HasValue)
                    await BroadcastMemberUpdateAsync(req.MemberId!.Value);
            }

            // The PC is told the final accepted value, which may have been switched to declined
            // above.
            SendToPC(req.ComputerNumber, NetworkMessage.Create(
                MessageType.ProductRequestResult,
                new { accepted, message = accepted ? "Your request was approved." : "Your request was declined." }));

            // The request is removed only when it was found; an unknown id still gets the reply
            // below.
            lock (_requestLock)
                _pendingRequests.RemoveAll(r => r.Id == reqId);
        }

        await SendOk(admin, accepted ? "Request approved" : "Request rejected");
    }
}
