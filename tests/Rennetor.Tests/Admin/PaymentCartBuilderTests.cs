using Rennetor.Admin.Windows;
using Rennetor.Shared.Models;

namespace Rennetor.Tests.Admin;

public class PaymentCartBuilderTests
{
    [Fact]
    public void PayAllCart_PaysOpenItemsInOrder_TimeBalanceThenWalletFirstCome()
    {
        var member = new Member { Id = 7, Balance = 50m, TimeBalance = 20m };
        var userSession = new UserSession
        {
            Id = 3,
            Sessions =
            {
                new UserSessionSession { Id = 1, ComputerNumber = 2, Type = SessionType.Postpaid, TotalCost = 30m },
                new UserSessionSession { Id = 2, TotalCost = 99m, IsPaid = true },
                new UserSessionSession { Id = 4, TotalCost = 99m, IsActive = true },
            },
            Products =
            {
                new UserSessionProduct { Id = 5, ProductName = "Cola", Quantity = 2, TotalPrice = 40m },
                new UserSessionProduct { Id = 6, TotalPrice = 99m, IsVoid = true },
            },
            ActiveOffers = { new MemberOffer { Id = 8, OfferPackageName = "Weekend", AssignedPrice = 10m } },
        };
        var credits = new List<MemberTimeCredit> { new() { Id = 9, UserSessionId = 3, Amount = 20m, AddedAt = DateTime.Now } };

        var cart = PaymentCartBuilder.BuildCart(member, userSession, credits, deductBalance: true, "USD");

        Assert.Equal(new[] { ("Sessions", 1), ("Products", 5), ("Time Credits", 9), ("Offers", 8) },
            cart.Select(i => (i.Category, i.ItemId)));
        // The session takes the time balance, then 10 from the wallet; the product takes the other 40.
        Assert.Equal((20m, 10m, 0m), (cart[0].TimeBalanceUsed, cart[0].BalanceUsed, cart[0].ChargeAmount));
        Assert.Equal((40m, 0m), (cart[1].BalanceUsed, cart[1].ChargeAmount));
        // The time credit spent on the session is billed; the offer is left to collect.
        Assert.Equal((20m, 0m), (cart[2].ChargeAmount, cart[2].UnusedAmount));
        Assert.Equal(10m, cart[3].ChargeAmount);
    }
}
