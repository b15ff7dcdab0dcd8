/*
 * Adds a product to a session for an admin client and can also take payment for it in the same
 * step. The JSON payload is read and checked. The owning member and user session are then worked
 * out, and the database inserts the product row and returns it. When a payment method is given,
 * balance and bonus are deducted, the row is marked paid, spending and cashback are updated, and
 * financial logs are written. Stock listeners, the PC running the session and the member's views
 * are then refreshed. Any exception is sent back to the admin as an error message.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rennetor.Shared;
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Win32;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using MessageType = Rennetor.Shared.Network.MessageType;
using Rennetor.Server.Data;
using Serilog;
using System.Threading.Channels;
using Rennetor.Server.Services;
using Session = Rennetor.Shared.Models.Session;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    /// <summary>
    /// The payload is read as a dynamic JSON object. Only SessionId and ProductId are required.
    /// </summary>
    private async Task HandleAddProductToSession(ConnectedClient admin, NetworkMessage msg)
    {
        var dynP = JsonConvert.DeserializeObject<dynamic>(msg.Payload);

        try
        {
            // A missing or non-numeric SessionId or ProductId fails the cast from dynamic, so the
            // request ends in the catch and the admin gets an error.
            int sessionId = (int)dynP.SessionId;
            int productId = (int)dynP.ProductId;
            // An absent Quantity means a single unit. An explicit zero or negative value is
            // rejected below.
            int quantity = (int)(dynP.Quantity ?? 1);
            // Only set for logged-in-user sessions — sets owner on new TEMP_USER sessions.
            int? userSessionId = dynP.UserSessionId != null ? (int?)dynP.UserSessionId : null;
            int? memberId = dynP.MemberId != null ? (int?)dynP.MemberId : null;

            // PaymentMethodId > 0 means the staff selected a method in the confirmation dialog
            // before confirming — so the product lands already paid with financial/rev logs.
            int paymentId = dynP.PaymentMethodId != null ? (int)dynP.PaymentMethodId : 0;
            // Balance and bonus amounts default to 0 and are only used when a payment method is
            // given.
            decimal balanceToDeduct = dynP.BalanceToDeduct != null ? (decimal)dynP.BalanceToDeduct : 0;
            decimal bonusToDeduct   = dynP.BonusToDeduct   != null ? (decimal)dynP.BonusToDeduct   : 0;
            decimal discountToDeduct = dynP.DiscountToDeduct != null ? (decimal)dynP.DiscountToDeduct : 0;

            // These checks run before any database write, so a rejected request changes nothing.
            if (quantity <= 0)
                throw new ArgumentOutOfRangeException(nameof(quantity), "Quantity must be greater than zero.");
            if (balanceToDeduct < 0)
                throw new ArgumentOutOfRangeException(nameof(balanceToDeduct), "Balance amount cannot be negative.");
            if (bonusToDeduct < 0)
                throw new ArgumentOutOfRangeException(nameof(bonusToDeduct), "Bonus amount cannot be negative.");

            // Derive the owner from the session, or the member's user session when no session
            // is given, so products land on the member's open TEMP_USER session.
            if (memberId == null && sessionId > 0)
            {
                // The session's own member becomes the owner. An unknown session leaves memberId
                // null.
                var addSession = _db.GetSession(sessionId);
                memberId = addSession?.MemberId;
            }
            // For example, SessionId 0 with MemberId 7 fetches or creates member 7's user session,
            // so the product lands there instead of on a PC session.
            if (userSessionId == null && sessionId <= 0 && memberId != null)
            {
                userSessionId = _db.GetOrCreateUserSession(memberId.Value);
            }

            // Resolve employee name via dedicated lookup
            string addEmpName = ResolveEmployeeName(admin.Employee?.Id);
            // The returned row supplies the Id, prices and discount used by all later steps.
            var sp = _db.AddProductToSession(sessionId, productId, quantity, addEmpName, userSessionId, memberId);
            // The discount is taken from the inserted row, replacing any value sent in the
            // payload.
            discountToDeduct = sp.DiscountApplied;
            _db.AddLog(new ActivityLog
            {
                EmployeeId = admin.Employee?.Id,
                EmployeeName = addEmpName,
                MemberId = memberId,
                MemberUsername = memberId.HasValue ? ResolveMemberUsername(memberId.Value) : "",
                LogType = LogType.Product,
                Action = "product_added",
                Details = $"{quantity}× {sp.ProductName} @ {MoneyFormatter.Format(sp.UnitPrice, LoadCurrency())} = {MoneyFormatter.Format(sp.TotalPrice, LoadCurrency())}",
                Cost = sp.TotalPrice,
                ProductId = productId,
                ProductCount = quantity,
                IpAddress = admin.IpAddress
            });

            // Payment-on-add: mark the freshly inserted row paid immediately and log it as a
            // product payment (earned) + balance usage when part of the total came from balance.
            var posProductBonus = 0m; // Bonus awarded by ApplyCashbackAndMilestones for this add
            // Payment-on-add only runs for a positive PaymentMethodId. Otherwise the product stays
            // unpaid on the session.
            if (paymentId > 0)
            {
                // Balance and bonus are only deducted when a member is known.
                if (balanceToDeduct > 0 && memberId != null)
                    _db.DeductBalance(memberId.Value, balanceToDeduct);
                if (bonusToDeduct > 0 && memberId != null)
                    _db.ConsumeBonusCredit(memberId.Value, bonusToDeduct, true);

                _db.MarkProductPaid(sp.Id, paymentId, admin.Employee?.Id, addEmpName,
                    discountToDeduct, balanceToDeduct, bonusToDeduct);

                // Example: total 20, balance 5, bonus 3, discount 2 gives 10 paid through the
                // chosen method. Only that amount counts toward total spent and cashback. A result
                // of zero or less skips both.
                decimal productPaidAmount = sp.TotalPrice - balanceToDeduct - bonusToDeduct - discountToDeduct;
                if (productPaidAmount > 0 && memberId != null)
                {
                    _db.IncrementMemberTotalSpent(memberId.Value, productPaidAmount);
                    // The returned bonus amount decides further down whether the member's client
                    // PC gets refreshed offers and balance.
                    posProductBonus = _db.ApplyCashbackAndMilestones(memberId.Value, productPaidAmount,
                        true, true);
                }

                string ppCurrency = LoadCurrency();
                var (ppType, ppDisplay, ppNote) = ResolvePaymentDisplay(paymentId);
                _db.AddLog(new ActivityLog
                {
                    EmployeeId = admin.Employee?.Id,
                    EmployeeName = addEmpName,
                    MemberId = memberId,
                    MemberUsername = memberId.HasValue ? ResolveMemberUsername(memberId.Value) : "",
                    LogType = LogType.Financial,
                    Action = "product_paid",
                    Details = $"{quantity}× {sp.ProductName} = {MoneyFormatter.Format(sp.TotalPrice, ppCurrency)} (paid on add)",
                    IsFinancial = true,
                    Cost = sp.TotalPrice,
                    ProductId = productId,
                    ProductCount = quantity,
                    PaymentMethod = ppType,
                    Note = ppNote,
                    IsPaid = true,
                    PaidDateTime = DateTime.Now,
                    IpAddress = admin.IpAddress
                });

                // The part paid from balance and bonus gets its own financial log, recording the
                // member's balance after the deduction.
                decimal balRevenue = balanceToDeduct + bonusToDeduct;
                if (balRevenue > 0 && memberId != null)
                {
                    _db.AddLog(new ActivityLog
                    {
                        EmployeeId = admin.Employee?.Id,
                        EmployeeName = addEmpName,
                        MemberId = memberId,
                        MemberUsername = ResolveMemberUsername(memberId.Value),
                        LogType = LogType.Financial,
                        Action = "balance_used_product",
                        Details = $"{quantity}× {sp.ProductName} = {MoneyFormatter.Format(balRevenue, ppCurrency)}",
                        IsFinancial = true,
                        Cost = balRevenue,
                        UserBalance = _db.GetMemberBalance(memberId.Value),
                        IpAddress = admin.IpAddress
                    });
                }
            }

            // Stock dropped — let any PC currently on the ordering tab refresh.
            ProductStockChanged?.Invoke(productId);
            // This call is not awaited, so the reply to the admin does not wait for the stock
            // broadcast.
            BroadcastProductStockToAdminsAsync(productId);

            // Push the new product charge to the PC currently running this session.
            if (sessionId > 0)
            {
                // When no active session has this Id, FirstOrDefault returns a default pair whose
                // Value is null, so no cost is pushed.
                var liveEntry = _sessionService.GetAllActiveSessions()
                    .FirstOrDefault(kv => kv.Value.Session.Id == sessionId);
                if (liveEntry.Value != null)
                    PushCostForComputer(liveEntry.Key);
            }

            // Push the member's updated totals (this add may have promoted the member).
            if (memberId != null)
            {
                // This runs on every add that has a member, whether paid or not.
                await BroadcastMemberUpdateAsync(memberId.Value);
                // POS product bonus already credited by ApplyCashbackAndMilestones — refresh the
                // live offers + Balance & Bonus on the member's client PC.
                if (posProductBonus > 0)
                {
                    // The offers push runs before the balance push and only happens when the
                    // payment earned a bonus.
                    await PushMemberOffersToClientPCAsync(memberId.Value);
                    await PushMemberBalanceToClientPCAsync(memberId.Value, posProductBonus);
                }
            }

            // The inserted product row goes back to the admin with the success message.
            await SendTo(admin, NetworkMessage.Create(MessageType.Success,
                new { Message = "Product added to session", Product = sp }));
        }
        catch (Exception ex) { await SendError(admin, ex.Message); }
    }
}
