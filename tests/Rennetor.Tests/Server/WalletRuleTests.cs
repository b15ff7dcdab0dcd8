using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Tests.Server;

/// <summary>The rules the member and wallet jobs rest on: wallet, stock, payments and debts, through the real server.</summary>
[Collection("Database")]
public class WalletRuleTests
{
    private const int Cash = 1;
    private const int Pepsi = 1;    // price 30000, stock 100

    // ── wallet ──

    [Fact]
    public async Task Wallet_TopUpCountsAsSpend_WithdrawCannotOverdraw()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int id = server.Db.GetMemberByUsername("demo")!.Id;

        await admin.SendAsync(MessageType.AddBalance, new { MemberId = id, Amount = 10000m, PaymentMethodId = Cash });
        await admin.ExpectAsync(MessageType.Success);
        Assert.Equal(10000m, server.Db.GetMemberById(id)!.TotalSpent);

        await admin.SendAsync(MessageType.WithdrawBalance, new { MemberId = id, Amount = 60001m, PaymentMethodId = Cash, Reason = "" });
        await admin.ExpectAsync(MessageType.Error);
        Assert.Equal(60000m, server.Db.GetMemberBalance(id));

        await admin.SendAsync(MessageType.WithdrawBalance, new { MemberId = id, Amount = 4000m, PaymentMethodId = Cash, Reason = "refund" });
        await admin.ExpectAsync(MessageType.Success);
        Assert.Equal(56000m, server.Db.GetMemberBalance(id));
        Assert.Equal(6000m, server.Db.GetMemberById(id)!.TotalSpent);
    }

    [Fact]
    public async Task Wallet_AdjustIsRefusedDuringASession_AndEarnsNoSpend()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        using var kiosk = await MemberWalletJobTests.MemberAtPcAsync(server, admin, 1, "demo", "demo123");
        int demo = server.Db.GetMemberByUsername("demo")!.Id;
        int bob = server.Db.AddMember(new Member { Username = "bob" }, "pw");

        await admin.SendAsync(MessageType.AdjustMemberBalance, new { MemberId = demo, Offset = 500m, Reason = "gift" });
        await admin.ExpectAsync(MessageType.Error);
        Assert.Equal(50000m, server.Db.GetMemberBalance(demo));

        await admin.SendAsync(MessageType.AdjustMemberBalance, new { MemberId = bob, Offset = 500m, Reason = "gift" });
        await admin.ExpectAsync(MessageType.Success);
        var bobRow = server.Db.GetMemberById(bob)!;
        Assert.Equal(500m, bobRow.Balance);
        Assert.Equal(0m, bobRow.TotalSpent);
    }

    [Fact]
    public async Task Wallet_BalanceIsUsedBeforeCash_OnlyCashEarnsSpend()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int id = server.Db.GetMemberByUsername("demo")!.Id;

        // a 30000 sale paid 10000 from the wallet and the rest in cash
        await admin.SendAsync(MessageType.AddProductToSession, new { SessionId = 0, ProductId = Pepsi, Quantity = 1, PaymentMethodId = Cash, UserSessionId = (int?)null, MemberId = id, BalanceToDeduct = 10000m, BonusToDeduct = 0m });
        var sold = await admin.ExpectAsync(MessageType.Success, s => s["Product"] != null);

        int row = (int)sold["Product"]!["Id"]!;
        Assert.True(server.Db.GetUserSessionData(id)!.Products.Single(p => p.Id == row).IsPaid);
        Assert.Equal((10000m, 0m), server.Db.GetProductPaymentSplit(row));
        Assert.Equal(40000m, server.Db.GetMemberBalance(id));
        Assert.Equal(20000m, server.Db.GetMemberById(id)!.TotalSpent);
    }

    // ── stock ──

    [Fact]
    public async Task Stock_VoidingAPaidSaleAgain_TakesItsSpendBackOnce()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int id = server.Db.GetMemberByUsername("demo")!.Id;
        var rows = new List<int>();
        for (int i = 0; i < 2; i++)
        {
            await admin.SendAsync(MessageType.AddProductToSession, new { SessionId = 0, ProductId = Pepsi, Quantity = 1, PaymentMethodId = Cash, UserSessionId = (int?)null, MemberId = id, BalanceToDeduct = 0m, BonusToDeduct = 0m });
            rows.Add((int)(await admin.ExpectAsync(MessageType.Success, s => s["Product"] != null))["Product"]!["Id"]!);
        }
        Assert.Equal(60000m, server.Db.GetMemberById(id)!.TotalSpent);

        for (int i = 0; i < 2; i++)
        {
            await admin.SendAsync(MessageType.VoidProduct, new { MemberId = id, ProductId = rows[0], Reason = "" });
            await admin.ExpectAsync(MessageType.Success);
        }
        Assert.Equal(30000m, server.Db.GetMemberById(id)!.TotalSpent);
    }

    [Fact]
    public async Task Stock_SaleTakesItAndVoidGivesItBack()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int id = server.Db.GetMemberByUsername("demo")!.Id;

        server.Db.AddProductToSession(0, Pepsi, 1, "admin", null, id);   // an earlier row, so row and product ids differ
        await admin.SendAsync(MessageType.AddProductToSession, new { SessionId = 0, ProductId = Pepsi, Quantity = 2, PaymentMethodId = 0, UserSessionId = (int?)null, MemberId = id, BalanceToDeduct = 0m, BonusToDeduct = 0m });
        int row = (int)(await admin.ExpectAsync(MessageType.Success, s => s["Product"] != null))["Product"]!["Id"]!;
        Assert.Equal(97, server.Db.GetProductStock(Pepsi));

        // as AdminService.VoidProductAsync sends it
        await admin.SendAsync(MessageType.VoidProduct, new { MemberId = id, ProductId = row, Reason = "spilt" });
        await admin.ExpectAsync(MessageType.Success);
        await admin.ExpectAsync(MessageType.ProductStockUpdate, s => (int)s["ProductId"]! == Pepsi && (int)s["NewStock"]! == 99);
        Assert.Equal(99, server.Db.GetProductStock(Pepsi));
    }

    [Fact]
    public async Task Stock_CountReportsOnlyDifferences_AndLeavesStock()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int chips = server.Db.AddProduct(new Product { Name = "Chips", Price = 10000m, Stock = 10, TrackStock = true });

        await admin.SendAsync(MessageType.SubmitStockReport, new Dictionary<int, int> { [Pepsi] = 100, [chips] = 7 });
        var diff = Assert.Single(await admin.ExpectAsync(MessageType.StockReportSubmitResult));
        Assert.Equal(chips, (int)diff["ProductId"]!);
        Assert.Equal(3, (int)diff["Missing"]!);
        Assert.Equal(10, server.Db.GetProductStock(chips));
        Assert.Equal(100, server.Db.GetProductStock(Pepsi));
    }

    // ── payments ──

    [Fact]
    public async Task Payment_SplitCountsEarlierAndNowCreditOnce()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int id = server.Db.GetMemberByUsername("demo")!.Id;
        int sessionId = MemberWalletJobTests.EndedSession(server.Db, id, "demo", 40000m);
        server.Db.RecordSessionPaymentSplit(sessionId, 5000m, 0m, 3000m);   // credit applied earlier: balance and time balance

        await admin.SendAsync(MessageType.MarkSessionPaid, new { SessionId = sessionId, PaymentMethodId = Cash, BalanceToDeduct = 10000m, BonusToDeduct = 0m, TimeBalanceToDeduct = 0m, UnusedAmount = 0m });
        await admin.ExpectAsync(MessageType.Success);

        // cash = 40000 − 8000 earlier − 10000 now
        Assert.Equal(22000m, server.Db.GetMemberById(id)!.TotalSpent);
        Assert.Equal((15000m, 0m, 3000m), server.Db.GetSessionPaymentSplit(sessionId));
        Assert.Equal(40000m, server.Db.GetMemberBalance(id));
    }

    [Fact]
    public async Task Payment_PaidSessionIsNotChargedTwice_UnpaidReopensIt()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int id = server.Db.GetMemberByUsername("demo")!.Id;
        int sessionId = MemberWalletJobTests.EndedSession(server.Db, id, "demo", 10000m);
        var pay = new { SessionId = sessionId, PaymentMethodId = 0, BalanceToDeduct = 10000m, BonusToDeduct = 0m, TimeBalanceToDeduct = 0m, UnusedAmount = 0m };

        await admin.SendAsync(MessageType.MarkSessionPaid, pay);
        await admin.ExpectAsync(MessageType.UnpaidSessionList);
        Assert.Equal(PaymentType.Balance, server.Db.GetLogs().Single(l => l.Action == "payment_received").PaymentMethod);
        await admin.SendAsync(MessageType.MarkSessionPaid, pay);
        Assert.Equal("Session already marked paid.", (string?)(await admin.ExpectAsync(MessageType.Success, s => ((string?)s["Message"])!.Contains("already")))["Message"]);
        Assert.Equal(40000m, server.Db.GetMemberBalance(id));

        await admin.SendAsync(MessageType.MarkSessionUnpaid, new { SessionId = sessionId });
        var unpaid = await admin.ExpectAsync(MessageType.UnpaidSessionList);
        Assert.Contains(unpaid, s => (int)s["Id"]! == sessionId && !(bool)s["IsPaid"]!);
        Assert.False(server.Db.GetSession(sessionId)!.IsPaid);
    }

    [Fact]
    public async Task Payment_PayAllClearsAGuestWallet_NotAMembers()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        var guest = server.Db.GetOrCreateGuestMember(1, "PC-01");
        server.Db.AddBalance(guest.Id, 3000m);
        server.Db.AddTimeCredit(guest.Id, 2000m, true, "");
        int demo = server.Db.GetMemberByUsername("demo")!.Id;

        await admin.SendAsync(MessageType.SettleGuestOnPayAll, new { MemberId = guest.Id });
        await admin.ExpectAsync(MessageType.Success);
        var settled = server.Db.GetMemberWithOutstanding(guest.Id);
        Assert.Equal(0m, settled.Balance);
        Assert.Equal(0m, settled.TimeBalance);

        await admin.SendAsync(MessageType.SettleGuestOnPayAll, new { MemberId = demo });
        await admin.ExpectAsync(MessageType.Success);
        Assert.Equal(50000m, server.Db.GetMemberBalance(demo));
    }

    // ── debts ──

    [Fact]
    public async Task Debt_DismissReachesEveryAdmin()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        using var second = await server.AdminAsync();
        int id = server.Db.GetMemberByUsername("demo")!.Id;

        await admin.SendAsync(MessageType.DismissDebtor, new { MemberId = id });
        await second.ExpectAsync(MessageType.DismissedDebtorList, l => l.Any(x => (int)x == id));

        await second.SendAsync(MessageType.GetDismissedDebtors, new { });
        await second.ExpectAsync(MessageType.DismissedDebtorList, l => l.Any(x => (int)x == id));
    }

    [Fact]
    public async Task Debt_TransferTakesOnlyWhatIsStillOwed()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int demo = server.Db.GetMemberByUsername("demo")!.Id;
        int paid = MemberWalletJobTests.EndedSession(server.Db, null, "Guest", 8000m);
        server.Db.MarkSessionPaidAt(paid, DateTime.Now, Cash);
        int partlyPaid = MemberWalletJobTests.EndedSession(server.Db, null, "Guest", 8000m);
        server.Db.ApplyBalanceDeduction(partlyPaid, 3000m);

        foreach (int sessionId in new[] { paid, partlyPaid })
        {
            await admin.SendAsync(MessageType.TransferDebtToMember, new { SessionId = sessionId, MemberId = demo });
            await admin.ExpectAsync(MessageType.Success);
        }
        Assert.Equal(45000m, server.Db.GetMemberBalance(demo));
    }

    [Fact]
    public async Task Debt_GuestDebtMovesWholeToAMember_NonGuestIsRefused()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        var guest = server.Db.GetOrCreateGuestMember(1, "PC-01");
        int sessionId = MemberWalletJobTests.EndedSession(server.Db, guest.Id, guest.Username, 8000m);
        server.Db.LinkSessionToUserSession(sessionId, guest.Id);
        int demo = server.Db.GetMemberByUsername("demo")!.Id;
        Assert.Equal(8000m, server.Db.GetMemberWithOutstanding(guest.Id).Outstanding);

        await admin.SendAsync(MessageType.TransferGuestDebtToMember, new { GuestMemberId = guest.Id, DestUsername = "demo" });
        await admin.ExpectAsync(MessageType.Success);
        Assert.Equal(0m, server.Db.GetMemberWithOutstanding(guest.Id).Outstanding);
        Assert.Equal(8000m, server.Db.GetMemberWithOutstanding(demo).Outstanding);
        Assert.Equal(demo, server.Db.GetSession(sessionId)!.MemberId);

        await admin.SendAsync(MessageType.TransferGuestDebtToMember, new { GuestMemberId = demo, DestUsername = "guestsales" });
        await admin.ExpectAsync(MessageType.Error);
    }
}
