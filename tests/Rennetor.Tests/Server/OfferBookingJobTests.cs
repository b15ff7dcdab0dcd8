using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Tests.Server;

/// <summary>Voids, reports, expenses, offers and bookings: each is sent with the payload the Admin's AdminService builds (the kiosk's side of offers and bookings runs through ClientService in KioskFeatureTests).</summary>
[Collection("Database")]
public class OfferBookingJobTests
{
    private static int AddMember(ServerHarness server, string username, decimal balance = 0) =>
        server.Db.AddMember(new Member { Username = username, FullName = username, Balance = balance }, "pw");

    [Fact]
    public async Task FinancialCorrections_PayDateTopUpProductAndTimeCreditVoids()
    {
        // A day-first server reads the Admin's dates as sent; the pay date is the last day of last month (day 28-31).
        using var culture = ServerHarness.InCulture("en-GB");
        var payDate = DateTime.Today.AddDays(-DateTime.Today.Day).AddHours(18.5);
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int member = AddMember(server, "vera");
        int productId = server.Db.AddProduct(new Product { Name = "Cola", Price = 10, Stock = 5 });
        var sold = server.Db.AddProductToSession(0, productId, 2, "t", null, member);
        server.Db.MarkProductPaid(sold.Id, 1);
        var credit = server.Db.AddTimeCredit(member, 40, false, "", "t");
        server.Db.AddBalance(member, 30);
        server.Db.AddLog(new ActivityLog { MemberId = member, LogType = LogType.Financial, Action = "balance_topup", Cost = 30, IsFinancial = true });
        int topUp = server.Db.GetLogsForMember(member, 1, 0, 0).Single(l => l.Action == "balance_topup").Id;

        await admin.SendAsync(MessageType.UpdateFinancialDate, new { EntityType = "product", Id = sold.Id, NewDate = payDate.ToString("o") });
        await admin.ExpectAsync(MessageType.Success, m => (string?)m["Message"] == "Pay-date updated.");
        await admin.SendAsync(MessageType.GetFinancialAdjustments, new { MemberId = member, From = payDate.AddDays(-1).ToString("o"), To = DateTime.Now.ToString("o") });
        Assert.Contains((await admin.ExpectAsync(MessageType.FinancialAdjustmentsList))["StandaloneProducts"]!, p => (int)p["Id"]! == sold.Id && (DateTime)p["PaidAt"]! == payDate);
        await admin.SendAsync(MessageType.VoidBalanceTransaction, new { LogId = topUp });
        await admin.ExpectAsync(MessageType.Success, m => (string?)m["Message"] == "Balance transaction voided.");
        Assert.Equal(0m, server.Db.GetMemberBalance(member));

        await admin.SendAsync(MessageType.VoidProduct, new { MemberId = member, ProductId = sold.Id, Reason = "wrong" });
        await admin.ExpectAsync(MessageType.Success, m => (string?)m["Message"] == "Product voided.");
        var us = await admin.ExpectAsync(MessageType.UserSessionData);
        Assert.True((bool)us["Products"]!.Single(p => (int)p["Id"]! == sold.Id)["IsVoid"]!);
        Assert.Equal(5, server.Db.GetProducts().Single(p => p.Id == productId).Stock);

        await admin.SendAsync(MessageType.VoidTimeCredit, new { CreditId = credit.Id, MemberId = member, Reason = "typo" });
        await admin.ExpectAsync(MessageType.Success, m => (string?)m["Message"] == "Time credit voided.");
        Assert.True(server.Db.GetTimeCreditById(credit.Id)!.IsVoided);
    }

    [Fact]
    public async Task Reports_SummaryFinancialOfferAnalyticsLeaderboardLogs()
    {
        using var culture = ServerHarness.InCulture("en-GB");
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int sid = server.Db.CreateSession(new Session { ComputerId = 1, ComputerNumber = 1, MemberName = "Guest", StartTime = DateTime.Now.AddMinutes(-30) });
        server.Db.EndSession(sid, 30, 50, 0);
        var (from, to) = (DateTime.Today.AddDays(-DateTime.Today.Day), DateTime.Now.AddMinutes(1));

        await admin.SendAsync(MessageType.GetFinancialSummary, new { From = from.ToString("o"), To = to.ToString("o") });
        var summary = await admin.ExpectAsync(MessageType.FinancialSummary);
        Assert.Equal(1, (int)summary["TotalSessions"]!);
        Assert.Equal(50m, (decimal)summary["SessionRevenue"]!);

        await admin.SendAsync(MessageType.GetFinancialReport, new { From = from.ToString("o"), To = to.ToString("o"), UsePaidVoidDate = true });
        var report = await admin.ExpectAsync(MessageType.FinancialReportData);
        Assert.Contains(report["Sessions"]!, s => (int)s["Id"]! == sid);

        await admin.SendAsync(MessageType.GetOfferAnalytics, new { });
        await admin.ExpectAsync(MessageType.OfferAnalyticsData);
        await admin.SendAsync(MessageType.GetLeaderboard, new { From = from.ToString("o"), To = to.ToString("o"), AppId = (int?)null });
        await admin.ExpectAsync(MessageType.LeaderboardData);
        await admin.SendAsync(MessageType.GetActivityLogsInRange, new { From = from, To = to });
        var logs = await admin.ExpectAsync(MessageType.ActivityLogRangeList);
        Assert.Contains(logs, l => (string?)l["Action"] == "report_generated");
    }

    [Fact]
    public async Task Report_ListsASessionWithTwoPaymentRowsOnce()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int sid = server.Db.CreateSession(new Session { ComputerId = 1, ComputerNumber = 1, MemberName = "Guest", StartTime = DateTime.Now.AddMinutes(-30) });
        server.Db.RecordSessionPaymentSplit(sid, 20m, 0m, 0m);   // part paid while it ran
        server.Db.EndSession(sid, 30, 50, 0);

        await admin.SendAsync(MessageType.GetFinancialReport, new { From = DateTime.Today.AddDays(-1).ToString("o"), To = DateTime.Now.AddMinutes(1).ToString("o"), UsePaidVoidDate = true });
        var report = await admin.ExpectAsync(MessageType.FinancialReportData);
        Assert.Single(report["Sessions"]!, s => (int)s["Id"]! == sid);
    }

    [Fact]
    public async Task Expenses_AddThenVoid()
    {
        using var culture = ServerHarness.InCulture("en-GB");
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        var category = server.Db.GetExpenseCategories(true).First();
        var window = new { From = DateTime.Today.AddDays(-DateTime.Today.Day).ToString("o"), To = DateTime.Today.AddDays(1).ToString("o") };

        await admin.SendAsync(MessageType.AddExpense, new
        {
            Expense = new Expense { ExpenseDate = DateTime.Today, CategoryId = category.Id, Description = "Rent", Amount = 300 },
            window.From, window.To
        });
        await admin.ExpectAsync(MessageType.Success, m => (string?)m["Message"] == "Expense recorded.");
        var added = Assert.Single(await admin.ExpectAsync(MessageType.ExpenseList));
        Assert.Equal(category.Name, (string?)added["CategoryName"]);

        await admin.SendAsync(MessageType.VoidExpense, new { ExpenseId = (int)added["Id"]!, window.From, window.To });
        await admin.ExpectAsync(MessageType.Success, m => (string?)m["Message"] == "Expense voided.");
        await admin.ExpectAsync(MessageType.ExpenseList);
        Assert.True(server.Db.GetExpenseById((int)added["Id"]!)!.IsVoided);
    }

    [Fact]
    public async Task OfferPackages_AddAssignPayVoid()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int member = AddMember(server, "otto");

        await admin.SendAsync(MessageType.AddOfferPackage, new OfferPackage { Name = "Bonus 50", Type = OfferType.BonusCharge, AmountValue = 50, Price = 40 });
        var package = (await admin.ExpectAsync(MessageType.OfferPackageList)).Single(p => (string?)p["Name"] == "Bonus 50");

        await admin.SendAsync(MessageType.AssignOfferToMember, new { MemberId = member, OfferPackageId = (int)package["Id"]!, PaymentMethodId = 0 });
        var assigned = Assert.Single(await admin.ExpectAsync(MessageType.MemberOfferList));
        Assert.False((bool)assigned["IsPaid"]!);
        Assert.Equal(50m, server.Db.GetMemberById(member).BonusBalance);

        await admin.SendAsync(MessageType.MarkOfferPaid, new { MemberOfferId = (int)assigned["Id"]!, PaymentMethodId = 1, BalanceToDeduct = 0m });
        await admin.ExpectAsync(MessageType.Success, m => ((string?)m["Message"])!.Contains("marked as paid"));
        await admin.SendAsync(MessageType.VoidMemberOffer, new { MemberOfferId = (int)assigned["Id"]!, MemberId = member, Reason = "" });
        await admin.ExpectAsync(MessageType.Success, m => ((string?)m["Message"])!.Contains("voided"));
        var voided = server.Db.GetMemberOfferById((int)assigned["Id"]!)!;
        Assert.True(voided.IsPaid);
        Assert.Equal(MemberOfferStatus.Voided, voided.Status);
        Assert.Equal(0m, server.Db.GetMemberById(member).BonusBalance);

        // Sold for cash (a method id): paid now, at its price.
        await admin.SendAsync(MessageType.AssignOfferToMember, new { MemberId = member, OfferPackageId = (int)package["Id"]!, PaymentMethodId = 1 });
        var sold = (await admin.ExpectAsync(MessageType.MemberOfferList, l => l.Count() == 2)).Single(o => (int)o["Id"]! != (int)assigned["Id"]!);
        Assert.True((bool)sold["IsPaid"]!);
        Assert.Equal(40m, (decimal)sold["AssignedPrice"]!);
    }

    [Fact]
    public async Task Bookings_AddEditCancelWithLogs()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        var start = DateTime.Today.AddDays(2).AddHours(18);
        var booking = new Booking { CustomerName = "Lan party", ComputerNumbers = "2,3", StartTime = start, EndTime = start.AddHours(2) };

        await admin.SendAsync(MessageType.AddBooking, booking);
        await admin.ExpectAsync(MessageType.Success, m => ((string?)m["Message"])!.StartsWith("Booking for"));
        await admin.SendAsync(MessageType.GetBookings, new { });
        int id = (int)Assert.Single(await admin.ExpectAsync(MessageType.BookingList))["Id"]!;

        booking.EndTime = start.AddHours(3);
        await admin.SendAsync(MessageType.EditBooking, new { OldBookingId = id, NewBooking = booking });
        await admin.ExpectAsync(MessageType.Success, m => ((string?)m["Message"])!.EndsWith("updated"));
        await admin.SendAsync(MessageType.CancelBooking, new { BookingId = id });
        await admin.ExpectAsync(MessageType.Success, m => (string?)m["Message"] == "Booking status updated");

        Assert.Equal(BookingStatus.Cancelled, server.Db.GetBookings().Single(b => b.Id == id).Status);
        await admin.SendAsync(MessageType.GetBookingLogs, new { BookingId = id });
        var logs = await admin.ExpectAsync(MessageType.BookingLogList);
        Assert.Equal(new[] { "created", "edited", "cancelled" }, logs.Select(l => (string)l["ActionType"]!));
    }
}
