using Rennetor.Server.Data;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Rennetor.Server.Services {
    public partial class TcpServerService {
        private async Task HandleAddProductChargeToMember(
            ConnectedClient admin, NetworkMessage msg)
        {
            var req       = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int memberId  = (int)req.MemberId;
            int productId = (int)req.ProductId;
            // A missing quantity defaults to 1, e.g. a payload without Quantity charges a single
            // unit.
            int qty       = (int)(req.Quantity ?? 1);
            // DeductFromBalance only picks the log action and wording; both branches deduct the
            // same total, so an unpaid charge drives the balance negative as debt.
            bool paid     = req.DeductFromBalance != null && (bool)req.DeductFromBalance;   // true = nakit/kasa, false = borç

            if (qty <= 0)
            {
                await SendError(admin, "Quantity must be greater than zero.");
                return;
            }

            // ── Mağaza ürün sayısını düş (negatif stok izni yok) ───
            var storeProduct = _db.GetProducts(false)
                .FirstOrDefault(p => p.Id == productId);
            if (storeProduct == null)
            {
                await SendError(admin, "Product not found.");
                return;
            }
            try
            {
                // Stock is decremented before any balance change, so a stock failure rejects the
                // charge with nothing deducted or logged; the exception message goes back to the
                // client as the error text.
                _db.DecrementProductStock(productId, qty);
            }
            catch (Exception stockEx)
            {
                await SendError(admin, stockEx.Message);
                return;
            }
            // Admin broadcast immediately — the rest of the method does DB lookups,
            // price calculations, and balance mutations; we don't want admins to see
            // stale counts during that window.
            _ = BroadcastProductStockToAdminsAsync(productId);

            // Example: price 12.50 with qty 3 gives a total of 37.50, deducted in either branch.
            decimal total = storeProduct.Price * qty;
            string cur    = LoadCurrency();

            if (paid)
            {
                // Nakit / Kasa: balance'dan düş
                _db.DeductBalance(memberId, total);
                LogFinancialActivity(admin.Employee?.Id, memberId, 0, admin.IpAddress,
                    "product_charge",
                    $"{qty}× {storeProduct.Name} = {MoneyFormatter.Format(total, cur)} deducted from balance",
                    cost: total, paymentMethod: PaymentType.Cash, isPaid: true,
                    productId: productId, productCount: qty,
                    logType: LogType.Product);
                await SendOk(admin, $"{qty}x {storeProduct.Name} charged ({MoneyFormatter.Format(total, cur)} deducted from balance)");
            }
            else
            {
                // Borç: balance'dan aynı düşülür → balance negatife gider
                _db.DeductBalance(memberId, total);
                LogFinancialActivity(admin.Employee?.Id, memberId, 0, admin.IpAddress,
                    "product_charge_debt",
                    $"{qty}× {storeProduct.Name} = {MoneyFormatter.Format(total, cur)} added as debt",
                    cost: total, paymentMethod: PaymentType.Cash, isPaid: false,
                    productId: productId, productCount: qty,
                    logType: LogType.Product);
                await SendOk(admin, $"{qty}x {storeProduct.Name} charged as debt ({MoneyFormatter.Format(total, cur)})");
            }

            _ = BroadcastMemberUpdateAsync(memberId);
        }

        private async Task HandleAddGuestSaleCart(ConnectedClient admin, NetworkMessage msg) {
            dynamic req      = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int paymentMethodId = (int)req.PaymentMethodId;

            // ── Resolve guestsales system member ──────────────────
            int guestMemberId = _db.GetGuestSalesMemberId();
            // A negative id means no guestsales account exists; nothing has been written yet at
            // this point.
            if (guestMemberId < 0) {
                await SendError(admin, "guestsales account not found.");
                return;
            }

            // ── Resolve payment method type & name ────────────────
            var pm = _db.GetPaymentMethods(activeOnly: true, includePrivate: true)
                        .FirstOrDefault(p => p.Id == paymentMethodId);
            // Hidden methods are accepted but inactive ones are rejected, so a guest sale can use
            // a method not shown in normal lists.
            if (pm == null) {
                await SendError(admin, "Payment method not found.");
                return;
            }
            var (pt, pName, pNote) = ResolvePaymentDisplay(paymentMethodId);

            string empName = ResolveEmployeeName(admin.Employee?.Id);
            string curr    = LoadCurrency();

            // All guest carts attach to the one session of the guestsales member.
            int sessionId = _db.GetOrCreateUserSession(guestMemberId);

            // ── Insert each cart item directly as a paid DB row ──
            //   AddProductToSession + MarkProductPaid(paymentMethodId) in one shot.
            // totalCost is the sum of the individual row TotalPrice values and is what
            // gets logged for audit.
            dynamic items    = req.Items;
            decimal totalCost = 0m;
            var itemsSb      = new StringBuilder();

            // Track product ids touched by the guest sale cart so we can fan out
            // a stock refresh to every connected admin once the cart is fully written.
            var affectedProductIds = new HashSet<int>();
            var failedItems = new List<string>();

            // Each item is written and marked paid on its own; an item that throws is collected
            // in failedItems and reported back, so the cart can be recorded partially and totalCost
            // covers only the rows that succeeded.
            foreach (dynamic item in items) {
                int    prodId = (int)item.ProductId;
                int    qty    = (int)(item.Quantity ?? 1);
                // Zero or negative quantities are dropped from the cart rather than failing the
                // whole sale.
                if (qty <= 0) continue;
                try {
                    var sp = _db.AddProductToSession(
                        0,           // no in-memory session — direct DB write only
                        prodId,
                        qty,
                        empName,
                        sessionId,
                        null);

                    // Mark as paid immediately with the sale's payment method.
                    _db.MarkProductPaid(
                        productId:         sp.Id,
                        paymentMethodId:   paymentMethodId,
                        employeeId:        admin.Employee?.Id,
                        employeeName:      empName,
                        discountApplied:   0m,
                        balanceDeducted:   0m,
                        bonusDeducted:     0m);

                    // The total comes from the stored row's TotalPrice, not from a price times
                    // quantity computed here, so the summary matches the per-row audit entries.
                    totalCost += sp.TotalPrice;
                    if (itemsSb.Length > 0) itemsSb.Append(", ");
                    itemsSb.Append($"{qty}x {sp.ProductName}");

                    // Per-product log entry (keeps existing audit trail)
                    _db.AddLog(new ActivityLog {
                        EmployeeId     = admin.Employee?.Id,
                        EmployeeName   = empName,
                        MemberId       = guestMemberId,
                        MemberUsername = ResolveMemberUsername(guestMemberId),
                        LogType        = LogType.Product,
                        Action         = "product_paid",
                        Details        = $"{qty}× {sp.ProductName} @ {MoneyFormatter.Format(sp.UnitPrice, curr)} = {MoneyFormatter.Format(sp.TotalPrice, curr)} (guest sale)",
                        Cost           = sp.TotalPrice,
                        ProductId      = prodId,
                        ProductCount   = qty,
                        IsFinancial    = true,
                        PaymentMethod  = pt,
                        Note           = pNote,
                        IsPaid         = true,
                        PaidDateTime   = DateTime.Now,
                        IpAddress      = admin.IpAddress
                    });

                    // Added to the set only after the row is fully written and logged, so a failed
                    // item triggers no stock broadcast.
                    ProductStockChanged?.Invoke(prodId);
                    affectedProductIds.Add(prodId);
                } catch (Exception ex) {
                    failedItems.Add($"{qty}x product {prodId}: {ex.Message}");
                }
            }

            // Fan out one stock update per touched product.
            foreach (int pid in affectedProductIds)
                _ = BroadcastProductStockToAdminsAsync(pid);

            // ── One summary log ──
            LogFinancialActivity(
                admin.Employee?.Id, guestMemberId, 0, admin.IpAddress,
                "guest_sale",
                $"Guest sale: {itemsSb} = {MoneyFormatter.Format(totalCost, curr)}",
                cost: totalCost, paymentMethod: pt, isPaid: true, note: pNote,
                logType: LogType.Financial);

            // Broadcast update so any open UI reflects the change (guest stats, etc.)
            await BroadcastMemberUpdateAsync(guestMemberId);

            // If any item failed, an error lists the failed items along with the recorded total.
            if (failedItems.Count > 0) {
                await SendError(admin, $"Sale partially recorded — {MoneyFormatter.Format(totalCost, LoadCurrency())}; failed items: {string.Join("; ", failedItems)}");
                return;
            }

            await SendOk(admin, $"Sale recorded — {MoneyFormatter.Format(totalCost, LoadCurrency())}");
        }
    }
}
