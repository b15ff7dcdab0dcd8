using System.Reflection;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Rennetor.Server.Services;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Tests.Server;

/// <summary>The rules the offer and booking jobs rest on: voids and refunds, offers, bookings and leaderboard periods.</summary>
[Collection("Database")]
public class OfferRuleTests
{
    private static int AddMember(ServerHarness server, string username, string? birthDate = null) =>
        server.Db.AddMember(new Member { Username = username, FullName = username, BirthDate = birthDate }, "pw");

    private static int Package(ServerHarness server, OfferPackage package) => server.Db.AddOfferPackage(package);

    private static void UnlimitedOffers(ServerHarness server)
    {
        var group = server.Db.GetUserGroups().Single(g => g.Id == 1);
        group.MaxActiveOffers = -1;
        server.Db.UpdateUserGroup(group);
    }

    /// <summary>Runs one of the server's private schedule steps, as its timer does.</summary>
    private static void RunPrivate(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, args);

    [Fact]
    public async Task VoidSession_OverTheCashierLimitIsDenied_AdminVoidReversesSpendAndRefundsBonusOnce()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        server.Db.AddEmployee(new Employee { Username = "cash", Name = "Cashier", CanAccessAdmin = true }, "pw");
        var cashierRow = server.Db.GetEmployees().Single(e => e.Username == "cash");
        cashierRow.MaxVoidableSessionAmount = 20;
        server.Db.UpdateEmployee(cashierRow);
        int member = AddMember(server, "val");
        server.Db.IncrementMemberTotalSpent(member, 100);
        int sid = server.Db.CreateSession(new Session { ComputerId = 1, ComputerNumber = 1, MemberId = member, MemberName = "val", StartTime = DateTime.Now.AddHours(-1) });
        server.Db.EndSession(sid, 60, 50, 0);
        server.Db.MarkSessionTimeCostPaidAt(sid, DateTime.Now, 1);
        server.Db.RecordSessionPaymentSplit(sid, 0, 15, 0);

        using var cashier = await server.ConnectAsync();
        await cashier.SendAsync(MessageType.AdminConnect, new { Username = "cash", Password = "pw", DeviceId = "", ForceDisconnect = false, RequestViewAll = true });
        Assert.True((bool)(await cashier.ExpectAsync(MessageType.AdminConnectResponse))["Success"]!);
        await cashier.SendAsync(MessageType.VoidSession, new { SessionId = sid, Reason = "" });
        Assert.StartsWith("Void denied", (string?)(await cashier.ExpectAsync(MessageType.Error))["Message"]);
        Assert.False(server.Db.GetSession(sid)!.IsVoid);

        for (int i = 0; i < 2; i++)
        {
            await admin.SendAsync(MessageType.VoidSession, new { SessionId = sid, Reason = "double charge" });
            await admin.ExpectAsync(MessageType.Success, m => (string?)m["Message"] == "Session voided");
        }
        var after = server.Db.GetMemberById(member);
        Assert.True(server.Db.GetSession(sid)!.IsVoid);
        Assert.Equal(50m, after.TotalSpent);
        Assert.Equal(15m, after.BonusBalance);
        Assert.Single(server.Db.GetMemberOffers(member), o => o.OfferPackageName == "Voiding Refund");
    }

    [Fact]
    public async Task TopUp_EarnsCashback_MilestoneWaitsForRoomUnderTheActiveOfferCap()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int member = AddMember(server, "cara");
        int cashback = Package(server, new OfferPackage { Name = "Cashback 10%", Type = OfferType.Cashback, PercentValue = 10 });
        int reward = Package(server, new OfferPackage { Name = "Reward 20", Type = OfferType.BonusCharge, AmountValue = 20 });
        server.Db.AddMilestoneConfig(new MilestoneConfig { Name = "Big spender", Metric = MilestoneMetric.TotalSpending, ThresholdValue = 100, RewardOfferPackageId = reward, IsRepeatable = false });
        Assert.True(server.Db.AssignOfferToMember(member, cashback) > 0);

        await admin.SendAsync(MessageType.AssignOfferToMember, new { MemberId = member, OfferPackageId = reward, PaymentMethodId = -1 });
        Assert.Equal("Member has reached their active offer limit.", (string?)(await admin.ExpectAsync(MessageType.Error))["Message"]);

        await admin.SendAsync(MessageType.AddBalance, new { MemberId = member, Amount = 200m, PaymentMethodId = 1 });
        await admin.ExpectAsync(MessageType.Success);
        Assert.Equal(20m, server.Db.GetMemberById(member).BonusBalance);
        Assert.False(server.Db.HasMilestoneBeenAwarded(member, server.Db.GetMilestoneConfigs().Single().Id));

        UnlimitedOffers(server);
        await admin.SendAsync(MessageType.AddBalance, new { MemberId = member, Amount = 10m, PaymentMethodId = 1 });
        await admin.ExpectAsync(MessageType.Success);
        var member2 = server.Db.GetMemberById(member);
        Assert.Equal(210m, member2.TotalSpent);
        Assert.Equal(20m + 1m + 20m, member2.BonusBalance);
        Assert.True(server.Db.HasMilestoneBeenAwarded(member, server.Db.GetMilestoneConfigs().Single().Id));
    }

    [Fact]
    public async Task ProductDiscount_IsCappedByTheOfferCover_ThenTheOfferIsUsedUp()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int member = AddMember(server, "dora");
        int product = server.Db.AddProduct(new Product { Name = "Pizza", Price = 50, Stock = 10 });
        int discount = Package(server, new OfferPackage { Name = "Food 20%", Type = OfferType.Discount, PercentValue = 20, AppliesToSessions = false, AppliesToProducts = true, MaxCoverAmount = 15 });
        int offer = server.Db.AssignOfferToMember(member, discount);

        decimal[] discounts = new decimal[2];
        for (int i = 0; i < 2; i++)
        {
            await admin.SendAsync(MessageType.AddProductToSession, new { SessionId = 0, ProductId = product, Quantity = 2, PaymentMethodId = 0, UserSessionId = (int?)null, MemberId = (int?)member, BalanceToDeduct = 0m, BonusToDeduct = 0m });
            discounts[i] = (decimal)(await admin.ExpectAsync(MessageType.Success, m => m["Product"] != null))["Product"]!["DiscountApplied"]!;
        }
        Assert.Equal(new[] { 15m, 0m }, discounts);
        var used = server.Db.GetMemberOfferById(offer)!;
        Assert.Equal(MemberOfferStatus.Consumed, used.Status);
        Assert.Equal(0m, used.CoverRemaining);
    }

    [Fact]
    public async Task ProductVoid_TakesBackNoMoreCashbackThanTheCapLetThrough()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int member = AddMember(server, "cap");
        UnlimitedOffers(server);
        int product = server.Db.AddProduct(new Product { Name = "Meal", Price = 100, Stock = 10 });
        server.Db.AssignOfferToMember(member, Package(server, new OfferPackage { Name = "Food cb 10%", Type = OfferType.Cashback, PercentValue = 10, AppliesToSessions = false, AppliesToProducts = true, MaxCoverAmount = 5 }));
        server.Db.AssignOfferToMember(member, Package(server, new OfferPackage { Name = "Bonus 20", Type = OfferType.BonusCharge, AmountValue = 20 }));

        await admin.SendAsync(MessageType.AddProductToSession, new { SessionId = 0, ProductId = product, Quantity = 1, PaymentMethodId = 1, UserSessionId = (int?)null, MemberId = (int?)member, BalanceToDeduct = 0m, BonusToDeduct = 0m });
        int row = (int)(await admin.ExpectAsync(MessageType.Success, m => m["Product"] != null))["Product"]!["Id"]!;
        Assert.Equal(25m, server.Db.GetMemberById(member)!.BonusBalance);

        await admin.SendAsync(MessageType.VoidProduct, new { MemberId = member, ProductId = row, Reason = "" });
        await admin.ExpectAsync(MessageType.Success, m => (string?)m["Message"] == "Product voided.");
        Assert.Equal(20m, server.Db.GetMemberById(member)!.BonusBalance);
    }

    [Fact]
    public async Task Offers_ThatEndedEarlierToday_GiveNoBonusOrDiscount()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int member = AddMember(server, "late");
        UnlimitedOffers(server);
        int product = server.Db.AddProduct(new Product { Name = "Pizza", Price = 50, Stock = 10 });
        server.Db.AssignOfferToMember(member, Package(server, new OfferPackage { Name = "Bonus 30", Type = OfferType.BonusCharge, AmountValue = 30, MaxDays = 1 }));
        int cover = server.Db.AssignOfferToMember(member, Package(server, new OfferPackage { Name = "Food 20%", Type = OfferType.Discount, PercentValue = 20, AppliesToSessions = false, AppliesToProducts = true, MaxCoverAmount = 15, MaxDays = 1 }));
        // A day on, both ran out a minute ago.
        using (var conn = server.Db.GetConnection())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "UPDATE MemberOffers SET EndDate=@end WHERE MemberId=@mid";
            cmd.Parameters.AddWithValue("@end", DateTime.Now.AddMinutes(-1).ToString("o"));
            cmd.Parameters.AddWithValue("@mid", member);
            cmd.ExecuteNonQuery();
        }

        Assert.Empty(server.Db.GetActiveBonusOffers(member));
        Assert.Equal(0m, server.Db.GetSessionApplicableBonusBalance(member));
        await admin.SendAsync(MessageType.AddProductToSession, new { SessionId = 0, ProductId = product, Quantity = 2, PaymentMethodId = 0, UserSessionId = (int?)null, MemberId = (int?)member, BalanceToDeduct = 0m, BonusToDeduct = 0m });
        Assert.Equal(0m, (decimal)(await admin.ExpectAsync(MessageType.Success, m => m["Product"] != null))["Product"]!["DiscountApplied"]!);
        Assert.Equal(15m, server.Db.GetMemberOfferById(cover)!.CoverRemaining);
    }

    [Fact]
    public async Task Bookings_OverlapIsRefused_CancelFreesTheSlot_ReleaseLeavesTheActiveList()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        var evening = DateTime.Today.AddDays(3).AddHours(18);
        int Id(string name) => server.Db.GetBookings().Single(b => b.CustomerName == name).Id;

        await admin.SendAsync(MessageType.AddBooking, new Booking { CustomerName = "Ada", ComputerNumbers = "1,2", StartTime = evening, EndTime = evening.AddHours(2) });
        await admin.ExpectAsync(MessageType.Success);
        await admin.SendAsync(MessageType.AddBooking, new Booking { CustomerName = "Bo", ComputerNumbers = "2", StartTime = evening.AddHours(1), EndTime = evening.AddHours(3) });
        Assert.StartsWith("Booking conflict", (string?)(await admin.ExpectAsync(MessageType.Error))["Message"]);
        await admin.SendAsync(MessageType.AddBooking, new Booking { CustomerName = "Cy", ComputerNumbers = "2", StartTime = evening.AddHours(2), EndTime = evening.AddHours(4) });
        await admin.ExpectAsync(MessageType.Success);

        await admin.SendAsync(MessageType.CancelBooking, new { BookingId = Id("Ada") });
        await admin.ExpectAsync(MessageType.Success, m => (string?)m["Message"] == "Booking status updated");
        await admin.SendAsync(MessageType.AddBooking, new Booking { CustomerName = "Bo", ComputerNumbers = "2", StartTime = evening.AddHours(1), EndTime = evening.AddHours(2) });
        await admin.ExpectAsync(MessageType.Success, m => ((string?)m["Message"])!.StartsWith("Booking for 'Bo'"));
        await admin.SendAsync(MessageType.ReleaseBooking, new { BookingId = Id("Cy") });
        await admin.ExpectAsync(MessageType.Success, m => (string?)m["Message"] == "Booking status updated");

        Assert.Equal(BookingStatus.Released, server.Db.GetBookings().Single(b => b.CustomerName == "Cy").Status);
        Assert.Equal(new[] { "Bo" }, server.Db.GetBookings(activeOnly: true).Select(b => b.CustomerName));
    }

    [Fact]
    public async Task BookingReminders_GoToAdminsAndWarnTheBookedPc_CancelledBookingsAreSilent()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        using var kiosk = await server.KioskAsync(3);
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == 3 && (bool)c["IsConnected"]!);
        var soon = DateTime.Now.AddMinutes(10);
        server.Db.AddBooking(new Booking { CustomerName = "Soon", ComputerNumber = 3, ComputerNumbers = "3", StartTime = soon, EndTime = soon.AddHours(1) });
        int cancelled = server.Db.AddBooking(new Booking { CustomerName = "Called off", ComputerNumber = 3, ComputerNumbers = "3", StartTime = soon, EndTime = soon.AddHours(1) });
        server.Db.UpdateBookingStatus(cancelled, BookingStatus.Cancelled);

        // The server program forwards the reminder service's events to these TcpServerService methods.
        var reminders = new BookingReminderService(server.Db);
        reminders.BookingReminder += server.Tcp.NotifyAdminsBookingReminder;
        reminders.BookingWarningForPc += (pc, booking, started) => server.Tcp.SendBookingWarningToClient(pc, booking, started);
        RunPrivate(reminders, "Check", 60);

        Assert.Equal("Soon", (string?)(await admin.ExpectAsync(MessageType.BookingReminder))["CustomerName"]);
        var warning = await kiosk.ExpectAsync(MessageType.BookingWarning);
        Assert.Equal("Soon", (string?)warning["CustomerName"]);
        Assert.False((bool)warning["IsInProgress"]!);
        Assert.InRange((int)warning["RemainingMinutes"]!, 9, 10);
        Assert.DoesNotContain(MessageType.BookingReminder, admin.Received());
        Assert.DoesNotContain(MessageType.BookingWarning, kiosk.Received());
    }

    [Fact]
    public async Task Leaderboard_WeekMonthAndAllTimeCountOnlyTheirPlays_OptedOutMembersAreLeftOut()
    {
        using var server = new ServerHarness();
        int ann = AddMember(server, "ann"), ben = AddMember(server, "ben"), carl = AddMember(server, "carl"), opt = AddMember(server, "opt");
        server.Db.SetLeaderboardOptOut(opt, true);
        using var kiosk = await server.KioskAsync(5);
        var now = DateTime.Now;
        var weekStart = CalendarHelper.GetWeekStart(now, "Christian");
        var monthStart = CalendarHelper.GetMonthStart(now, "Christian");
        foreach (var (id, launch, seconds) in new[] { (ann, now, 100), (ben, now.AddDays(-40), 300), (carl, weekStart.AddSeconds(-1), 200), (opt, now, 500) })
        {
            await kiosk.SendAsync(MessageType.ReportAppLaunch, new { MemberId = id, MemberUsername = "", AppId = 5, AppName = "Chess", LaunchTime = launch.ToString("yyyy-MM-dd HH:mm:ss") });
            await kiosk.SendAsync(MessageType.ReportAppExit, new { MemberId = id, AppId = 5, DurationSeconds = seconds, ExitTime = launch.AddSeconds(seconds).ToString("yyyy-MM-dd HH:mm:ss") });
        }

        async Task<int[]> Board(LeaderboardPeriod period)
        {
            // Asked for the game played, so the all-games board the kiosk got on connect (cached) is not reused.
            await kiosk.SendAsync(MessageType.GetLeaderboard, new { Period = (int)period, AppId = (int?)5 });
            var data = await kiosk.ExpectAsync(MessageType.LeaderboardData, d => (int?)d["AppId"] == 5 && (int)d["Period"]! == (int)period);
            return data["Entries"]!.Select(e => (int)e["MemberId"]!).ToArray();
        }
        Assert.Equal(new[] { ann }, await Board(LeaderboardPeriod.Weekly));
        Assert.Equal(weekStart > monthStart ? new[] { carl, ann } : new[] { ann }, await Board(LeaderboardPeriod.Monthly));
        Assert.Equal(new[] { ben, carl, ann }, await Board(LeaderboardPeriod.AllTime));
    }
}
