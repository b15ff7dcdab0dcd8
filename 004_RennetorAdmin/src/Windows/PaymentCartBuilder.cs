/*
 * Builds the list of unpaid items for one member's checkout and decides, for each item, how much
 * stored value covers and how much is left to charge. Sessions, products, time credits, priced
 * offers and a negative-balance settlement are appended in that order. All of them draw down one
 * running money balance, one time balance and per-offer bonus remainders, so earlier items get
 * first claim on stored value. Consumption is tracked only in local variables and dictionaries;
 * the member, credits and offers passed in are not modified. When deductBalance is false every
 * offset is zero and each item is charged its full remaining amount.
 */
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Windows
{
    /// <summary>
    /// One checkout row as filled by BuildCart; which amount fields are set depends on the
    /// category.
    /// </summary>
    public class PayCartItem
    {
        public int ItemId { get; set; }
        public string Category { get; set; } = "";
        public string Label { get; set; } = "";
        public decimal OriginalAmount { get; set; }
        /// <summary>
        /// BuildCart sets this to the sum of TimeBalanceUsed, BonusUsed and BalanceUsed, and
        /// ChargeAmount to the amount left after it.
        /// </summary>
        public decimal BalanceOffset { get; set; }
        public decimal ChargeAmount { get; set; }
        public decimal BalanceUsed { get; set; }
        public decimal BonusUsed { get; set; }
        public decimal TimeBalanceUsed { get; set; }
        public decimal DiscountUsed { get; set; }
        public int? DiscountOfferId { get; set; }
        public string DiscountOfferName { get; set; } = "";
        public decimal UnusedAmount { get; set; }       // unbilled time to subtract from charge
        public decimal AlreadyPaidAmount { get; set; }  // partial payment already collected
        /// <summary>
        /// Starts at -1; BuildCart never sets it.
        /// </summary>
        public int SelectedPaymentMethodId { get; set; } = -1;
    }

    public static class PaymentCartBuilder
    {
        public static List<PayCartItem> BuildCart(Member member, UserSession currentUserSession,
                                                  List<MemberTimeCredit> timeCredits, bool deductBalance, string currency)
        {
            // A negative balance is clamped to zero so it covers nothing; the debt is added as a
            // separate item at the end.
            var balance     = Math.Max(0m, member.Balance);
            var timeBalance = member.TimeBalance;

            // Time credits consumed oldest first
            var creditFifoOrder = timeCredits
                .Where(c => !c.IsVoided)
                .OrderBy(c => c.AddedAt)
                .ToList();
            // Working copy of each credit's AmountUsed, keyed by credit id. ConsumeTimeCredits
            // raises these values instead of the credits themselves, and the time-credit loop
            // reads them later. ToDictionary throws if two credits share an id.
            var virtualAmountUsed = creditFifoOrder.ToDictionary(c => c.Id, c => c.AmountUsed);

            var bonusOffers = (currentUserSession?.ActiveOffers ?? new List<MemberOffer>())
                .Where(o => o.OfferType == OfferType.BonusCharge
                         && o.Status == MemberOfferStatus.Active
                         && o.BonusRemaining > 0m)
                .OrderBy(o => o.AssignedAt)
                .ToList();
            // Remaining bonus per offer id. ConsumeBonus lowers these values, and the two
            // availability helpers sum them.
            var offerRem = bonusOffers.ToDictionary(o => o.Id, o => o.BonusRemaining);

            // Spreads an amount across credits, oldest first, filling each up to its Amount.
            // Example: credits with 3 and 5 left and amount 4 give 3 to the first credit and 1 to
            // the second. If the amount exceeds all remaining room, the loop ends with the rest
            // unassigned.
            void ConsumeTimeCredits(decimal amount)
            {
                foreach (var credit in creditFifoOrder)
                {
                    if (amount <= 0m) return;
                    var remaining = credit.Amount - virtualAmountUsed[credit.Id];
                    if (remaining <= 0m) continue;
                    var take = Math.Min(remaining, amount);
                    virtualAmountUsed[credit.Id] += take;
                    amount -= take;
                }
            }

            // Takes up to needed from eligible offers in assignment order and returns the total
            // taken, which can be less than needed. forSession restricts it to offers that apply
            // to sessions, and forProduct to offers that apply to products.
            decimal ConsumeBonus(bool forSession, bool forProduct, decimal needed)
            {
                decimal used = 0m;
                foreach (var offer in bonusOffers)
                {
                    if (needed <= 0m) break;
                    if (forSession && !offer.AppliesToSessions) continue;
                    if (forProduct && !offer.AppliesToProducts) continue;
                    var take = Math.Min(offerRem[offer.Id], needed);
                    offerRem[offer.Id] -= take;
                    used   += take;
                    needed -= take;
                }
                return used;
            }

            // An offer can apply to both sessions and products, so both kinds of item compete for
            // the same remainder.
            decimal SessionBonusAvailable() =>
                bonusOffers.Where(o => o.AppliesToSessions).Sum(o => offerRem[o.Id]);

            decimal ProductBonusAvailable() =>
                bonusOffers.Where(o => o.AppliesToProducts).Sum(o => offerRem[o.Id]);

            var cart = new List<PayCartItem>();

            // Sessions: time balance first, then session bonus, then money balance
            var sessions = (currentUserSession?.Sessions ?? new List<UserSessionSession>())
                .Where(s => !s.IsVoid && !s.IsPaid && !s.IsActive);
            foreach (var session in sessions)
            {
                decimal unused = 0m;
                var cost = session.TimeCost;
                // For prepaid sessions with deduction, only the actually used time cost is billed
                // and the rest is reported as unused. Example: TimeCost 10 and ActualUsedTimeCost
                // 6 give cost 6 and unused 4.
                if (deductBalance && session.Type == SessionType.Prepaid)
                {
                    cost   = session.ActualUsedTimeCost;
                    unused = Math.Max(0m, session.TimeCost - cost);
                }

                // Clamped to between 0 and cost so the remaining cost never goes negative.
                var alreadyPaid = Math.Min(cost, Math.Max(0m, session.AlreadyPaidAmount));
                cost -= alreadyPaid;

                // The offset is capped by all three sources and then split in order. Example: cost
                // 10, time balance 3, session bonus 4, balance 20 give offset 10, time 3, bonus 4,
                // balance 3. Because available counts only session-eligible bonus, the money part
                // never exceeds the balance.
                var available   = timeBalance + SessionBonusAvailable() + balance;
                var offset      = deductBalance ? Math.Min(available, cost) : 0m;
                var timeUsed    = Math.Min(timeBalance, offset);
                var bonusUsed   = ConsumeBonus(true, false, offset - timeUsed);
                var balanceUsed = offset - timeUsed - bonusUsed;
                timeBalance -= timeUsed;
                balance     -= balanceUsed;
                // Keeps the credit ledger in step with time balance spent, so time-credit items
                // below show the raised used amounts.
                if (timeUsed > 0m) ConsumeTimeCredits(timeUsed);

                // OriginalAmount keeps the full TimeCost, before prepaid trimming and the
                // already-paid part.
                cart.Add(new PayCartItem
                {
                    Category          = "Sessions",
                    ItemId            = session.Id,
                    Label             = $"PC-{session.ComputerNumber:D2}  {session.UsedMinutes}m",
                    OriginalAmount    = session.TimeCost,
                    BalanceOffset     = offset,
                    ChargeAmount      = cost - offset,
                    BalanceUsed       = balanceUsed,
                    BonusUsed         = bonusUsed,
                    TimeBalanceUsed   = timeUsed,
                    UnusedAmount      = unused,
                    AlreadyPaidAmount = alreadyPaid
                });
            }

            // Products: product bonus first, then money balance
            var products = (currentUserSession?.Products ?? new List<UserSessionProduct>())
                .Where(p => !p.IsVoid && !p.IsPaid);
            foreach (var product in products)
            {
                var discount    = product.DiscountApplied;
                var net         = product.NetPrice;
                // Products never use time balance: product bonus is used first, then money
                // balance.
                var available   = balance + ProductBonusAvailable();
                var offset      = deductBalance ? Math.Min(available, net) : 0m;
                var bonusUsed   = ConsumeBonus(false, true, offset);
                var balanceUsed = offset - bonusUsed;
                balance -= balanceUsed;

                // Empty when there is no discount. Otherwise it uses the matching active offer's
                // package name, then "Discount" when an offer id is set, else "Group discount".
                var discountName = discount <= 0m
                    ? ""
                    : (currentUserSession?.ActiveOffers ?? new List<MemberOffer>())
                          .FirstOrDefault(o => o.Id == product.DiscountOfferId)?.OfferPackageName
                      ?? (product.DiscountOfferId.HasValue ? "Discount" : "Group discount");

                cart.Add(new PayCartItem
                {
                    Category          = "Products",
                    ItemId            = product.Id,
                    Label             = product.Quantity > 1 ? $"{product.ProductName} ×{product.Quantity}" : product.ProductName,
                    OriginalAmount    = product.TotalPrice,
                    BalanceOffset     = offset,
                    ChargeAmount      = net - offset,
                    BalanceUsed       = balanceUsed,
                    BonusUsed         = bonusUsed,
                    DiscountUsed      = discount,
                    DiscountOfferName = discountName,
                    DiscountOfferId   = product.DiscountOfferId
                });
            }

            // Time credits belonging to this user session (or all when there is none)
            var credits = timeCredits.Where(c => !c.IsVoided && !c.IsPaid
                && (currentUserSession == null || c.UserSessionId == currentUserSession.Id));
            foreach (var credit in credits)
            {
                // Reads the working used figure, which includes time just consumed by the sessions
                // above.
                var used        = virtualAmountUsed.TryGetValue(credit.Id, out var virtualUsed) ? virtualUsed : credit.AmountUsed;
                // With deduction only the used part is billed. Example: Amount 20 and used 12 bill
                // 12 and report 8 unused. Without deduction the full Amount is billed.
                var amount      = deductBalance ? used : credit.Amount;
                var unused      = deductBalance ? credit.Amount - used : 0m;
                // Credits draw on session bonus, then money balance, and never on time balance.
                var available   = balance + SessionBonusAvailable();
                var offset      = deductBalance ? Math.Min(available, amount) : 0m;
                var bonusUsed   = ConsumeBonus(true, false, offset);
                var balanceUsed = offset - bonusUsed;
                balance -= balanceUsed;

                cart.Add(new PayCartItem
                {
                    Category        = "Time Credits",
                    ItemId          = credit.Id,
                    Label           = "Time Credit  " + MoneyFormatter.Format(credit.Amount, currency),
                    OriginalAmount  = amount,
                    BalanceOffset   = offset,
                    ChargeAmount    = amount - offset,
                    BalanceUsed     = balanceUsed,
                    BonusUsed       = bonusUsed,
                    TimeBalanceUsed = 0m,
                    UnusedAmount    = unused
                });
            }

            // Offers sold at a price
            var offers = (currentUserSession?.ActiveOffers ?? new List<MemberOffer>())
                .Where(o => !o.IsVoid && !o.IsPaid && o.AssignedPrice > 0m);
            foreach (var offer in offers)
            {
                // Offers are offset from money balance only, never from bonus.
                var offset = deductBalance ? Math.Min(balance, offer.AssignedPrice) : 0m;
                balance -= offset;

                cart.Add(new PayCartItem
                {
                    Category       = "Offers",
                    ItemId         = offer.Id,
                    Label          = offer.OfferPackageName,
                    OriginalAmount = offer.AssignedPrice,
                    BalanceOffset  = offset,
                    ChargeAmount   = offer.AssignedPrice - offset,
                    BalanceUsed    = offset
                });
            }

            // Reads the original balance, because the local copy was clamped to zero. This item is
            // never offset.
            if (member.Balance < 0m)
            {
                var owed = Math.Abs(member.Balance);
                cart.Add(new PayCartItem
                {
                    Category       = "Negative Balance",
                    ItemId         = member.Id,
                    Label          = "Settle negative balance",
                    OriginalAmount = owed,
                    BalanceOffset  = 0m,
                    ChargeAmount   = owed
                });
            }

            return cart;
        }
    }
}
