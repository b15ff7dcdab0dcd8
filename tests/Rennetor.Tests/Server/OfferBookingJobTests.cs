using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Tests.Server;

/// <summary>Jobs J39–J49: each is sent with the payload the Admin's AdminService or the kiosk's ClientService builds.</summary>
[Collection("Database")]
public class OfferBookingJobTests
{
    private static int AddMember(ServerHarness server, string username, decimal balance = 0) =>
        server.Db.AddMember(new Member { Username = username, FullName = username, Balance = balance }, "pw");

    /// <summary>A kiosk for the PC with the member logged in, as the Client's LoginAsync sends it.</summary>
    private static async Task<Peer> KioskWithMemberAsync(ServerHarness server, int pc, string username)
    {
        var kiosk = await server.KioskAsync(pc);
        await kiosk.ExpectAsync(MessageType.ClientFeatureFlagsUpdate);
        await kiosk.SendAsync(MessageType.LoginRequest, new { Username = username, Password = "pw" });
        var reply = (JObject)await kiosk.ExpectAsync(MessageType.LoginResponse);
        Assert.True((bool)reply.GetValue("Success", StringComparison.OrdinalIgnoreCase)!);
        return kiosk;
    }

    private static int OfferPackage(ServerHarness server, string name, OfferType type, decimal amount = 0, decimal percent = 0) =>
        server.Db.AddOfferPackage(new OfferPackage { Name = name, Type = type, AmountValue = amount, PercentValue = percent });

    [Fact]
    public async Task J39_FinancialCorrections_PayDateTopUpProductAndTimeCreditVoids()
    {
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

        await admin.SendAsync(MessageType.UpdateFinancialDate, new { EntityType = "product", Id = sold.Id, NewDate = DateTime.Now.AddDays(-1).ToString("o") });
        await admin.ExpectAsync(MessageType.Success, m => (string?)m["Message"] == "Pay-date updated.");
        await admin.SendAsync(MessageType.GetFinancialAdjustments, new { MemberId = member, From = DateTime.Now.AddDays(-2).ToString("o"), To = DateTime.Now.ToString("o") });
        Assert.Contains((await admin.ExpectAsync(MessageType.FinancialAdjustmentsList))["StandaloneProducts"]!, p => (int)p["Id"]! == sold.Id);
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
    public async Task J40_Reports_SummaryFinancialOfferAnalyticsLeaderboardLogs()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int sid = server.Db.CreateSession(new Session { ComputerId = 1, ComputerNumber = 1, MemberName = "Guest", StartTime = DateTime.Now.AddMinutes(-30) });
        server.Db.EndSession(sid, 30, 50, 0);
        var (from, to) = (DateTime.Now.AddDays(-1), DateTime.Now.AddMinutes(1));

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
    public async Task J41_Expenses_AddThenVoid()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        var category = server.Db.GetExpenseCategories(true).First();
        var window = new { From = DateTime.Today.AddDays(-1).ToString("o"), To = DateTime.Today.AddDays(1).ToString("o") };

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
    public async Task J42_OfferPackages_AddAssignPayVoid()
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
    }

    [Fact]
    public async Task J43_KioskGiftsOffer_AdminApproves()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int giver = AddMember(server, "gina");
        int taker = AddMember(server, "tom");
        int package = OfferPackage(server, "Half off", OfferType.Discount, percent: 50);
        int offer = server.Db.AssignOfferToMember(giver, package);
        using var kiosk = await server.KioskAsync(1);

        await kiosk.SendAsync(MessageType.GetMemberOffers, new { MemberId = giver });
        Assert.Equal(offer, (int)Assert.Single(await kiosk.ExpectAsync(MessageType.MemberOfferList))["Id"]!);
        await kiosk.SendAsync(MessageType.SubmitGiftRequest, new { FromMemberId = giver, ToUsername = "tom", OfferPackageId = package });
        await kiosk.ExpectAsync(MessageType.Success);
        var notify = await admin.ExpectAsync(MessageType.GiftRequestNotify);

        await admin.SendAsync(MessageType.ApproveGiftRequest, new { GiftRequestId = (int)notify["Id"]! });
        Assert.Empty(await admin.ExpectAsync(MessageType.GiftRequestList));
        Assert.Equal(taker, server.Db.GetMemberOfferById(offer)!.MemberId);
    }

    [Fact]
    public async Task J44_Bookings_AddEditCancelWithLogs()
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

    [Fact]
    public async Task J45_KioskSeatRequest_AdminDecisionReachesKiosk()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int member = AddMember(server, "sam");
        using var kiosk = await server.KioskAsync(4);
        var start = DateTime.Now.AddDays(1);

        await kiosk.SendAsync(MessageType.ClientBookingRequest, new
        {
            MemberId = member, MemberName = "sam", ComputerNumbers = string.Join(",", new List<int> { 4, 5 }),
            StartTime = start.ToString("o"), EndTime = start.AddHours(1).ToString("o"), Notes = (string?)"window seat"
        });
        var request = await admin.ExpectAsync(MessageType.ClientBookingRequest);
        Assert.Equal(4, (int)request["ComputerNumber"]!);

        await admin.SendAsync(MessageType.ClientBookingDecision, new { RequestId = (int)request["Id"]!, Approved = true, AdminNote = "see you" });
        var decision = await kiosk.ExpectAsync(MessageType.ClientBookingDecision);
        Assert.True((bool)decision["Approved"]!);
        Assert.Equal("see you", (string?)decision["AdminNote"]);
        Assert.Equal("Approved", server.Db.GetClientBookingRequest((int)request["Id"]!)!.Status);
    }

    [Fact]
    public async Task J46_KioskHelpRequestAndMessageReply_ReachAdmin()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        using var kiosk = await server.KioskAsync(2);

        await kiosk.SendAsync(MessageType.HelpRequest, new { ComputerNumber = 2, MemberName = "ana", Message = (string?)"mouse broken" });
        var help = await admin.ExpectAsync(MessageType.HelpRequestAlert);
        Assert.Equal("mouse broken", (string?)help["Message"]);

        await kiosk.SendAsync(MessageType.MessageReply, new { ComputerNumber = 2, MemberName = "ana", ReplyText = "thanks" });
        var reply = await admin.ExpectAsync(MessageType.MessageReply);
        Assert.Equal("thanks", (string?)reply["ReplyText"]);
    }

    [Fact]
    public async Task J47_KioskCommunityFeatures()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int member = AddMember(server, "kim", 1000);
        using var kiosk = await KioskWithMemberAsync(server, 1, "kim");

        await kiosk.SendAsync(MessageType.GetLeaderboard, new { Period = (int)LeaderboardPeriod.Monthly, AppId = (int?)null });
        await kiosk.ExpectAsync(MessageType.LeaderboardData, d => (int)d["Period"]! == (int)LeaderboardPeriod.Monthly);
        await kiosk.SendAsync(MessageType.GetMilestoneProgress, new { MemberId = member });
        await kiosk.ExpectAsync(MessageType.MilestoneProgressData);
        await kiosk.SendAsync(MessageType.GetMemberTransactions, new { MemberId = member });
        await kiosk.ExpectAsync(MessageType.MemberTransactionList);

        await kiosk.SendAsync(MessageType.SubmitGameWish, new { MemberId = member, MemberName = "kim", GameName = "Factorio", Notes = (string?)null });
        Assert.Equal("Factorio", (string?)(await admin.ExpectAsync(MessageType.GameWishAlert))["GameName"]);
        await kiosk.SendAsync(MessageType.SetLeaderboardOptOut, new { MemberId = member, OptOut = true });
        await kiosk.SendAsync(MessageType.SetMemberAccentColor, new { MemberId = member, AccentColor = "#FF8800" });
        await kiosk.SendAsync(MessageType.AcceptRules, new { MemberId = member });
        await kiosk.SendAsync(MessageType.GetOnlineMembers, new { });
        var online = await kiosk.ExpectAsync(MessageType.OnlineMemberList);
        Assert.Contains(online, o => (int)o["ComputerNumber"]! == 1);

        var saved = server.Db.GetMemberById(member);
        Assert.True(saved.LeaderboardOptOut);
        Assert.Equal("#FF8800", saved.AccentColor);
        Assert.True(saved.RulesAccepted);
    }

    [Fact]
    public async Task J48_KioskThemeImageAndAppIcon()
    {
        using var server = new ServerHarness();
        var image = RandomNumberGenerator.GetBytes(400_000);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(AppPaths.ServerData, "BackgroundImages")).FullName, "bg.jpg"), image);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(AppPaths.ServerData, "AppImages")).FullName, "7.png"), new byte[] { 1, 2, 3 });
        using var kiosk = await server.KioskAsync(3);

        await kiosk.SendAsync(MessageType.RequestBackgroundImage, new { FileName = "bg.jpg" });
        var first = await kiosk.ExpectAsync(MessageType.BackgroundImageChunk, c => (int)c["ChunkIndex"]! == 0);
        var second = await kiosk.ExpectAsync(MessageType.BackgroundImageChunk, c => (int)c["ChunkIndex"]! == 1);
        Assert.Equal(2, (int)first["TotalChunks"]!);
        Assert.Equal(image, Convert.FromBase64String((string)first["Data"]!).Concat(Convert.FromBase64String((string)second["Data"]!)));

        await kiosk.SendAsync(MessageType.GetAppImage, new { AppId = 7, Sidebar = false });
        var icon = await kiosk.ExpectAsync(MessageType.AppImageData);
        Assert.Equal(".png", (string?)icon["Extension"]);
        Assert.Equal(new byte[] { 1, 2, 3 }, Convert.FromBase64String((string)icon["Data"]!));
    }

    [Fact]
    public async Task J49_PersonalFiles_UploadThenDownload()
    {
        using var server = new ServerHarness();
        AddMember(server, "pia", 1000);
        using var kiosk = await KioskWithMemberAsync(server, 2, "pia");
        var bytes = RandomNumberGenerator.GetBytes(1000);
        string checksum = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        await kiosk.SendAsync(MessageType.PersonalFileUploadBegin, new { ConfigName = "Saves", FileSize = (long)bytes.Length, Checksum = checksum });
        await kiosk.SendAsync(MessageType.PersonalFileUploadChunk, new PersonalFileChunk
        {
            ConfigName = "Saves", ChunkIndex = 0, TotalChunks = 1, TotalSize = bytes.Length, Checksum = checksum, Data = Convert.ToBase64String(bytes)
        });
        Assert.True((bool)(await kiosk.ExpectAsync(MessageType.PersonalFileUploadComplete))["Ok"]!);

        await kiosk.SendAsync(MessageType.PersonalFileDownloadRequest, new { ConfigName = "Saves" });
        var begin = await kiosk.ExpectAsync(MessageType.PersonalFileDownloadBegin);
        Assert.Equal(checksum, (string?)begin["Checksum"]);
        var chunk = await kiosk.ExpectAsync(MessageType.PersonalFileDownloadChunk);
        Assert.Equal(bytes, Convert.FromBase64String((string)chunk["Data"]!));
    }
}
