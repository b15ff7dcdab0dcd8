using Newtonsoft.Json.Linq;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Tests.Server;

/// <summary>Members, wallet, sales, stock, settling a bill and debts, with the payloads AdminService sends (the kiosk's balance transfer and orders run through ClientService in KioskFeatureTests).</summary>
[Collection("Database")]
public class MemberWalletJobTests
{
    private const int Cash = 1;     // seeded payment methods: Cash, POS, Balance, Mobile Transfer
    private const int Pepsi = 1;    // seeded product: price 30000, stock 100

    [Fact]
    public async Task MemberIsAddedUpdatedAndDeleted()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();

        await admin.SendAsync(MessageType.AddMember, new { Username = "ali", Password = "pw", FullName = "Ali", Phone = "1", Balance = 0m, UserGroupId = 0, FirstLoginOnly = false, BirthDate = (string?)null });
        await Ok(admin);
        var added = await admin.ExpectAsync(MessageType.MemberAddedFull);
        var ali = server.Db.GetMemberByUsername("ali")!;
        Assert.Equal(ali.Id, (int)added["Id"]!);

        ali.FullName = "Ali Reza";
        await admin.SendAsync(MessageType.UpdateMember, ali);
        await Ok(admin);
        Assert.Equal("Ali Reza", server.Db.GetMemberById(ali.Id)!.FullName);

        await admin.SendAsync(MessageType.DeleteMember, new { MemberId = ali.Id });
        await Ok(admin);
        await admin.ExpectAsync(MessageType.MemberDeleted, d => (int)d["MemberId"]! == ali.Id);
        Assert.DoesNotContain(server.Db.GetMembers(), m => m.Id == ali.Id);
    }

    [Fact]
    public async Task AccountFlagsReachTheMemberRow()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int id = server.Db.GetMemberByUsername("demo")!.Id;

        await admin.SendAsync(MessageType.SetMemberLocked, new { MemberId = id, Locked = true });
        await Ok(admin);
        Assert.True(server.Db.GetMemberById(id)!.IsLocked);
        await admin.SendAsync(MessageType.BatchSetMemberLocked, new { MemberIds = new List<int> { id }, Locked = false });
        await Ok(admin);
        await admin.SendAsync(MessageType.ResetMemberPassword, new { MemberId = id });
        await Ok(admin);
        await admin.SendAsync(MessageType.SetMemberNeedsProfileUpdate, new { MemberId = id, Needs = true });
        await Ok(admin);
        await admin.SendAsync(MessageType.SetMemberUserGroup, new { MemberId = id, GroupId = 2 });
        await Ok(admin);
        await admin.SendAsync(MessageType.SetMemberMaxDebt, new { MemberId = id, MaxDebt = 5000m });
        await Ok(admin);
        await admin.SendAsync(MessageType.AdminSetLeaderboardOptOut, new { MemberId = id, OptOut = true });
        await admin.SendAsync(MessageType.ChangeUsername, new { MemberId = id, NewUsername = "demo2" });
        await Ok(admin);

        var m = server.Db.GetMemberById(id)!;
        Assert.False(m.IsLocked);
        Assert.True(m.NeedsPasswordReset);
        Assert.True(m.NeedsProfileUpdate);
        Assert.Equal(2, m.UserGroupId);
        Assert.Equal(5000m, m.MaxDebt);
        Assert.True(m.LeaderboardOptOut);
        Assert.Equal("demo2", m.Username);
    }

    [Fact]
    public async Task NotesAreAddedListedAndCleared()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int id = server.Db.GetMemberByUsername("demo")!.Id;

        await admin.SendAsync(MessageType.AddMemberNote, new MemberNote { MemberId = id, Note = "owes a chair" });
        await Ok(admin);
        Assert.Equal("owes a chair", (string?)(await admin.ExpectAsync(MessageType.MemberNoteList))[0]!["Note"]);
        await admin.SendAsync(MessageType.GetMemberNotes, new { MemberId = id, Limit = 0 });
        Assert.Single(await admin.ExpectAsync(MessageType.MemberNoteList));

        await admin.SendAsync(MessageType.ClearMemberNotes, new { MemberId = id });
        await Ok(admin);
        Assert.Empty(server.Db.GetMemberNotes(id));
    }

    [Fact]
    public async Task MemberLookupsReply()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int id = server.Db.GetMemberByUsername("demo")!.Id;

        await admin.SendAsync(MessageType.GetMemberList, new { });
        Assert.Contains(await admin.ExpectAsync(MessageType.MemberList), m => (string?)m["Username"] == "demo");
        await admin.SendAsync(MessageType.GetMember, new { MemberId = id });
        await admin.ExpectAsync(MessageType.MemberData, m => (int)m["Id"]! == id);
        await admin.SendAsync(MessageType.GetOrCreateGuestMember, new { ComputerNumber = 1 });
        await admin.ExpectAsync(MessageType.MemberData, m => (bool)m["IsGuest"]!);
        await admin.SendAsync(MessageType.GetMemberSessions, new { MemberId = id, Limit = 10 });
        await admin.ExpectAsync(MessageType.MemberSessionList);
        await admin.SendAsync(MessageType.GetMemberLogs, new { MemberId = id, Days = 30, Limit = 10, Offset = 0 });
        await admin.ExpectAsync(MessageType.MemberLogList);
    }

    [Fact]
    public async Task TopUpAndWithdrawAreToldToTheMembersPc_AdjustChangesTheRow()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        using var kiosk = await MemberAtPcAsync(server, admin, 1, "demo", "demo123");
        int id = server.Db.GetMemberByUsername("demo")!.Id;

        await admin.SendAsync(MessageType.AddBalance, new { MemberId = id, Amount = 10000m, PaymentMethodId = Cash });
        await Ok(admin);
        await kiosk.ExpectAsync(MessageType.MemberBalanceResult, b => (decimal)b["Balance"]! == 60000m);
        await admin.SendAsync(MessageType.WithdrawBalance, new { MemberId = id, Amount = 5000m, PaymentMethodId = Cash, Reason = "" });
        await Ok(admin);
        await kiosk.ExpectAsync(MessageType.MemberBalanceResult, b => (decimal)b["Balance"]! == 55000m);

        int other = server.Db.AddMember(new Member { Username = "bob" }, "pw");
        await admin.SendAsync(MessageType.AdjustMemberBalance, new { MemberId = other, Offset = -700m, Reason = "typo" });
        await Ok(admin);
        Assert.Equal(-700m, server.Db.GetMemberBalance(other));
        Assert.Equal(55000m, server.Db.GetMemberBalance(id));
    }

    [Fact]
    public async Task ProductsAreSoldToAMemberAndToAGuest_StockFollows()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int id = server.Db.GetMemberByUsername("demo")!.Id;

        await admin.SendAsync(MessageType.AddProductToSession, new { SessionId = 0, ProductId = Pepsi, Quantity = 2, PaymentMethodId = 0, UserSessionId = (int?)null, MemberId = id, BalanceToDeduct = 0m, BonusToDeduct = 0m });
        var sold = await admin.ExpectAsync(MessageType.Success, s => s["Product"] != null);
        Assert.Equal(60000m, (decimal)sold["Product"]!["TotalPrice"]!);
        await admin.ExpectAsync(MessageType.ProductStockUpdate, s => (int)s["NewStock"]! == 98);

        await admin.SendAsync(MessageType.AddProductChargeToMember, new { MemberId = id, ProductId = Pepsi, Quantity = 3, DeductFromBalance = true });
        await Ok(admin);
        await admin.ExpectAsync(MessageType.ProductStockUpdate, s => (int)s["NewStock"]! == 95);
        Assert.Equal(50000m - 90000m, server.Db.GetMemberBalance(id));

        await admin.SendAsync(MessageType.AddGuestSaleCart, new { PaymentMethodId = Cash, Items = new[] { new { ProductId = Pepsi, Quantity = 4 } } });
        await Ok(admin);
        await admin.ExpectAsync(MessageType.ProductStockUpdate, s => (int)s["NewStock"]! == 91);
        Assert.Equal(91, server.Db.GetProductStock(Pepsi));
    }

    [Fact]
    public async Task StockIsAdjustedAndCounted()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();

        await admin.SendAsync(MessageType.AdjustProductStock, new { ProductId = Pepsi, Delta = -5 });
        await admin.ExpectAsync(MessageType.ProductStockUpdate, s => (int)s["NewStock"]! == 95);

        await admin.SendAsync(MessageType.SubmitStockReport, new Dictionary<int, int> { [Pepsi] = 90 });
        var report = await admin.ExpectAsync(MessageType.StockReportSubmitResult);
        Assert.Equal(5, (int)report[0]!["Missing"]!);
        await admin.ExpectAsync(MessageType.StockReportHistory);

        await admin.SendAsync(MessageType.GetStockReportHistory, new { From = DateTime.Now.AddDays(-2).ToString("o"), To = DateTime.Now.AddDays(1).ToString("o") });
        Assert.NotEmpty(await admin.ExpectAsync(MessageType.StockReportHistory));
    }

    [Fact]
    public async Task BillIsSettled_SessionAndProduct()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int id = server.Db.GetMemberByUsername("demo")!.Id;
        int sessionId = EndedSession(server.Db, id, "demo", 40000m);
        var sp = server.Db.AddProductToSession(0, Pepsi, 1, "admin", server.Db.GetOrCreateUserSession(id), id);

        await admin.SendAsync(MessageType.MarkSessionPaid, new { SessionId = sessionId, PaymentMethodId = Cash, BalanceToDeduct = 10000m, BonusToDeduct = 0m, TimeBalanceToDeduct = 0m, UnusedAmount = 0m });
        await Ok(admin);
        await admin.ExpectAsync(MessageType.UnpaidSessionList);
        Assert.True(server.Db.GetSession(sessionId)!.IsPaid);
        // A product on that session shows its own split, not the session payment's.
        var onSession = server.Db.AddProductToSession(sessionId, Pepsi, 1, "admin", server.Db.GetOrCreateUserSession(id), id);
        Assert.Equal(0m, server.Db.GetUserSessionData(id)!.Products.Single(p => p.Id == onSession.Id).BalanceDeducted);

        await admin.SendAsync(MessageType.MarkProductPaid, new { MemberId = id, ProductId = sp.Id, PaymentMethodId = Cash, BalanceToDeduct = 0m, BonusToDeduct = 0m, DiscountToDeduct = 0m, DiscountOfferId = (int?)null });
        await Ok(admin);
        await admin.ExpectAsync(MessageType.UserSessionData);
        Assert.True(server.Db.GetUserSessionData(id)!.Products.Single(p => p.Id == sp.Id).IsPaid);
        // Sent again with balance, the paid product takes nothing.
        await admin.SendAsync(MessageType.MarkProductPaid, new { MemberId = id, ProductId = sp.Id, PaymentMethodId = 0, BalanceToDeduct = 1000m, BonusToDeduct = 0m, DiscountToDeduct = 0m, DiscountOfferId = (int?)null });
        await admin.ExpectAsync(MessageType.Error);
        Assert.Equal(40000m, server.Db.GetMemberBalance(id));

        var credit = server.Db.AddTimeCredit(id, 5000m, false, "");
        var payCredit = new { MemberId = id, CreditId = credit.Id, PaymentMethodId = (int?)Cash, BalanceToDeduct = 2000m, BonusToDeduct = 0m, TimeBalanceToDeduct = 0m, PayableAmount = (decimal?)null };
        await admin.SendAsync(MessageType.MarkTimeCreditPaid, payCredit);
        await Ok(admin);
        Assert.True(server.Db.GetTimeCreditById(credit.Id)!.IsPaid);
        Assert.Equal(40000m - 2000m, server.Db.GetMemberBalance(id));

        // Sent again, the settled credit takes nothing more.
        await admin.SendAsync(MessageType.MarkTimeCreditPaid, payCredit);
        await admin.ExpectAsync(MessageType.Error);
        Assert.Equal(40000m - 2000m, server.Db.GetMemberBalance(id));
    }

    [Fact]
    public async Task DebtorIsDismissed_SessionDebtMovesToAnotherMember()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int demo = server.Db.GetMemberByUsername("demo")!.Id;
        int bob = server.Db.AddMember(new Member { Username = "bob" }, "pw");
        int sessionId = EndedSession(server.Db, demo, "demo", 8000m);

        await admin.SendAsync(MessageType.DismissDebtor, new { MemberId = demo });
        await Ok(admin);
        Assert.Contains(server.Db.GetDismissedDebtorIds(), x => x == demo);

        // as AdminService.TransferDebtToMemberAsync sends it
        await admin.SendAsync(MessageType.TransferDebtToMember, new { SessionId = sessionId, MemberId = bob });
        await Ok(admin);
        await admin.ExpectAsync(MessageType.UnpaidSessionList);
        Assert.Equal(bob, server.Db.GetSession(sessionId)!.MemberId);
    }

    // ── helpers ──

    private static Task<JToken> Ok(Peer admin) => admin.ExpectAsync(MessageType.Success);

    /// <summary>A kiosk on this PC with the member logged in (LoginRequest as ClientService.LoginAsync sends it).</summary>
    internal static async Task<Peer> MemberAtPcAsync(ServerHarness server, Peer admin, int pc, string username, string password)
    {
        var kiosk = await server.KioskAsync(pc);
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == pc && (bool)c["IsConnected"]!);
        await kiosk.SendAsync(MessageType.LoginRequest, new { Username = username, Password = password });
        var login = await kiosk.ExpectAsync(MessageType.LoginResponse);
        Assert.True((bool)login["success"]!, (string?)login["message"]);
        return kiosk;
    }

    /// <summary>An ended, unpaid session of this member on PC 2, written as SessionService ends one.</summary>
    internal static int EndedSession(DatabaseService db, int? memberId, string name, decimal cost)
    {
        int id = db.CreateSession(new Session { ComputerId = 2, ComputerNumber = 2, MemberId = memberId, MemberName = name, Type = SessionType.Member, StartTime = DateTime.Now.AddHours(-1), RatePerHour = cost });
        db.EndSession(id, 60, cost, 0m);
        return id;
    }
}
