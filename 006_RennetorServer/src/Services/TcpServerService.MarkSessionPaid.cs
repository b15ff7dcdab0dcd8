/*
 * Marks a session as paid at an admin's request. It reads the amounts from the JSON payload, can
 * shrink the session cost by an unused amount, and takes balance, bonus and time credit from the
 * member. It then marks the session paid, writes financial and product logs, pushes fresh data to
 * the member's client PC, and sends the admin the updated unpaid list. The order matters: the
 * prior payment split is read before this call records its own, and the cost is shrunk before
 * debits, cash-portion and cashback use it.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Windows;
using Rennetor.Server.Data;
using Rennetor.Shared.Constants;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Serilog;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleAdminPayMarkPayAsync(ConnectedClient admin, NetworkMessage msg)
    {
        // SessionId is read with a plain cast and is required; each other field falls back to zero
        // when absent.
        var payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        int sessionId = (int)payload.SessionId;
        int paymentMethodId = (payload.PaymentMethodId != null) ? (int)payload.PaymentMethodId : 0;
        // Math.Max clamps negative inputs to zero, so a payload of -5 deducts nothing rather than
        // crediting the member.
        decimal balanceToDeduct = Math.Max(0m, (payload.BalanceToDeduct != null) ? (decimal)payload.BalanceToDeduct : 0m);
        decimal bonusToDeduct = Math.Max(0m, (payload.BonusToDeduct != null) ? (decimal)payload.BonusToDeduct : 0m);
        decimal timeBalanceToDeduct = Math.Max(0m, (payload.TimeBalanceToDeduct != null) ? (decimal)payload.TimeBalanceToDeduct : 0m);
        decimal unusedAmount = Math.Max(0m, (payload.UnusedAmount != null) ? (decimal)payload.UnusedAmount : 0m);
        // The session may be null; the code then still marks it paid, but every member, log and
        // push step below is skipped.
        var session = _db.GetSession(sessionId);
        // Returning early on an already-paid session keeps a repeated request from deducting
        // credit or logging a second time.
        if (session?.IsPaid == true)
        {
            await SendOk(admin, "Session already marked paid.");
            return;
        }

        // This split is read before RecordSessionPaymentSplit runs further down, so it holds only
        // credit applied by earlier payments and not this call's amounts.
        var (fullSplitTime, fullSplitBonus, fullSplitBalance) = _db.GetSessionPaymentSplit(sessionId);

        if (unusedAmount > 0 && session != null)
        {
            // The unused amount is capped at the session cost. For example, cost 30 with unused 50
            // shrinks by 30, leaving 0.
            unusedAmount = Math.Min(unusedAmount, Math.Max(0m, session.TotalCost));
            // Reduce the session's recorded cost by the unused amount so the
            // session total no longer over-charges the member.
            _db.ShrinkSessionCostByUnusedAmount(sessionId, unusedAmount);
            // Keeps the in-memory copy in step with the database, so the cash portion, logs and
            // cashback below see the reduced cost.
            session.TotalCost = Math.Max(0, session.TotalCost - unusedAmount);
        }

        if (session?.MemberId != null)
        {
            // Each credit type is deducted from its own store, but the session and the audit log
            // see only this combined total.
            decimal totalDebitedFromBalanceLike = balanceToDeduct + bonusToDeduct + timeBalanceToDeduct;
            if (balanceToDeduct > 0)
                _db.DeductBalance(session.MemberId.Value, balanceToDeduct);
            if (bonusToDeduct > 0)
                _db.ConsumeBonusCredit(session.MemberId.Value, bonusToDeduct, false);
            if (timeBalanceToDeduct > 0)
                _db.DeductTimeBalance(session.MemberId.Value, timeBalanceToDeduct);
            if (totalDebitedFromBalanceLike > 0)
            {
                // Record the credit-based deduction against the session and
                // store the split so Financial/Activity logs agree.
                _db.ApplyBalanceDeduction(sessionId, totalDebitedFromBalanceLike);
                _db.RecordSessionPaymentSplit(sessionId, balanceToDeduct, bonusToDeduct, timeBalanceToDeduct);

                // Financial audit log entry — mirrors the cash/transfer payment log.
                string pdCurrency = LoadCurrency();
                // UserBalance is read after the deductions above, so the log shows the balance
                // left after this payment.
                _db.AddLog(new ActivityLog
                {
                    EmployeeId = admin.Employee?.Id,
                    EmployeeName = ResolveEmployeeName(admin.Employee?.Id),
                    MemberId = session.MemberId,
                    MemberUsername = session.MemberId is int pdMid ? ResolveMemberUsername(pdMid) : "",
                    ComputerNumber = session.ComputerNumber,
                    IpAddress = admin.IpAddress,
                    LogType = LogType.Financial,
                    Action = "balance_used_session",
                    Details = $"{ResolveDeviceName(session.ComputerNumber)} | Session {sessionId} | {MoneyFormatter.Format(totalDebitedFromBalanceLike, pdCurrency)}",
                    IsFinancial = true,
                    Cost = totalDebitedFromBalanceLike,
                    UserBalance = session.MemberId is int pdBalMid ? _db.GetMemberBalance(pdBalMid) : (decimal?)null
                });
            }
        }
        string? adminEmpName = ResolveEmployeeName(admin.Employee?.Id);
        // With a payment method, the session is stamped with the current time and that method;
        // otherwise it is marked paid without one.
        if (paymentMethodId > 0)
            _db.MarkSessionPaidAt(sessionId, DateTime.Now, paymentMethodId, admin.Employee?.Id, adminEmpName);
        else
            _db.MarkSessionPaid(sessionId, admin.Employee?.Id, adminEmpName);
        // Also settle the session's automatic time-credit entry.
        _db.SetSessionTimeCreditResolved(sessionId);

        // When an explicit payment method was used, the part of the session
        // cost not covered by credits counts toward the member's TotalSpent.
        if (paymentMethodId > 0 && session?.MemberId != null)
        {
            decimal amtPaid = fullSplitTime + fullSplitBonus + fullSplitBalance;
            // For example, with cost 100, earlier split 20, balance 30, bonus 10 and time 0, the
            // cash portion is 40 and adds to TotalSpent. A zero or negative result adds nothing.
            decimal cashPortion = (session.TotalCost) - amtPaid - balanceToDeduct - bonusToDeduct - timeBalanceToDeduct;
            if (cashPortion > 0)
                _db.IncrementMemberTotalSpent(session.MemberId.Value, cashPortion);
        }

        PaymentType paymentType;
        string methodName;
        if (paymentMethodId > 0)
        {
            // Item1 of the resolved tuple gives the payment type and Item3 the name shown in logs.
            var displayPm = ResolvePaymentDisplay(paymentMethodId);
            paymentType = displayPm.Item1;
            methodName = displayPm.Item3;
        }
        else
        {
            // No explicit payment method — it wasn't a real cash payment.
            // Build a "+"-joined description of the credit types used, like
            // the normal close-session multi-type split path.
            var creditTypes = new System.Collections.Generic.List<string>();
            // The order is fixed as Time, Bonus, Balance. For example, bonus 5 with balance 10
            // yields "Bonus Credit + Balance".
            if (timeBalanceToDeduct > 0) creditTypes.Add("Time Credit");
            if (bonusToDeduct > 0) creditTypes.Add("Bonus Credit");
            if (balanceToDeduct > 0) creditTypes.Add("Balance");
            paymentType = PaymentType.Balance;
            // methodName carries the real credit description, and falls back to "Balance" when no
            // credit was used.
            methodName = creditTypes.Count > 0 ? string.Join(" + ", creditTypes) : "Balance";
        }

        // Financial audit log.
        if (session != null)
        {
            string pCurrency = LoadCurrency();
            string prodDetail = "";
            if (session.ProductsCost > 0)
            {
                // Products are loaded only when ProductsCost is positive, and voided items are
                // left out of the listing.
                var prods = _db.GetSessionProducts(sessionId).Where(p => !p.IsVoid).ToList();
                if (prods.Count > 0)
                    prodDetail = " | Items: " + string.Join(", ", prods.Select(p => $"{p.Quantity}× {p.ProductName} = {MoneyFormatter.Format(p.TotalPrice, pCurrency)}"));
            }
            // The time cost is derived rather than stored. For example, total 50 with products 12
            // shows 38, and any unused amount shrunk earlier comes off this time part.
            var timeCost = session.TotalCost - session.ProductsCost;
            var pDetails = $"{ResolveDeviceName(session.ComputerNumber)} | {session.UsedMinutes}min @ {MoneyFormatter.Format(session.RatePerHour, pCurrency)}/hr = {MoneyFormatter.Format(timeCost, pCurrency)} | Products: {MoneyFormatter.Format(session.ProductsCost, pCurrency)}{prodDetail} | Total: {MoneyFormatter.Format(session.TotalCost, pCurrency)} | via {methodName}";
            _db.AddLog(new ActivityLog
            {
                EmployeeId = admin.Employee?.Id,
                EmployeeName = ResolveEmployeeName(admin.Employee?.Id),
                MemberId = session.MemberId,
                MemberUsername = session.MemberId is int pMid ? ResolveMemberUsername(pMid) : "",
                ComputerNumber = session.ComputerNumber,
                IpAddress = admin.IpAddress,
                LogType = LogType.Financial,
                Action = "payment_received",
                Details = pDetails,
                IsFinancial = true,
                Cost = session.TotalCost,
                UserBalance = session.MemberId is int mId ? _db.GetMemberBalance(mId) : null,
                PaymentMethod = paymentType,
                Note = methodName,
                IsPaid = true,
                PaidDateTime = DateTime.Now
            });
        }
        // Log each paid product of the member's session
        if (session?.MemberId != null)
        {
            // Names are resolved once, outside the loop, and reused for every product entry.
            string? employeeName = ResolveEmployeeName(admin.Employee?.Id);
            string memberName = ResolveMemberUsername(session.MemberId.Value);
            // Only member sessions get per-product entries, and this query runs whether or not
            // ProductsCost is positive.
            foreach (var product in _db.GetSessionProducts(sessionId).Where(p => !p.IsVoid))
            {
                _db.AddLog(new ActivityLog
                {
                    EmployeeId = admin.Employee?.Id,
                    EmployeeName = employeeName,
                    MemberId = session.MemberId,
                    MemberUsername = memberName,
                    LogType = LogType.Product,
                    Action = "product_paid",
                    Details = $"{product.Quantity}× {product.ProductName} @ {MoneyFormatter.Format(product.UnitPrice, LoadCurrency())} = {MoneyFormatter.Format(product.TotalPrice, LoadCurrency())}",
                    Cost = product.TotalPrice,
                    IpAddress = admin.IpAddress,
                    IsFinancial = true,
                    PaymentMethod = paymentType,
                    Note = methodName,
                    IsPaid = true
                });
            }
        }

        // Broadcast + push fresh balance + offers so the member's UI shows
        // the new balance right away.
        if (session?.MemberId != null)
        {
            // Runs on the possibly reduced TotalCost; its return value is the bonus earned, pushed
            // to the client PC as the amount added beside the balance read afresh.
            var newBalance = _db.ApplyCashbackAndMilestones(session.MemberId.Value, session.TotalCost, false, true);
            // The broadcast, the offers push and the balance push run one after another, each
            // awaited before the next.
            await BroadcastMemberUpdateAsync(session.MemberId.Value);
            await PushMemberOffersToClientPCAsync(session.MemberId.Value);
            await PushMemberBalanceToClientPCAsync(session.MemberId.Value, newBalance);
        }

        await SendOk(admin, "Session marked as paid");
        // The admin receives the whole unpaid list again, which no longer includes this session
        // once it is marked paid.
        await SendTo(admin, NetworkMessage.Create(MessageType.UnpaidSessionList, _db.GetUnpaidSessions()));
    }
}
