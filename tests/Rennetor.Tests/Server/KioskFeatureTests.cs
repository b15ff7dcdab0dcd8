using System.Security.Cryptography;
using Rennetor.Client.Services;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Tests.Server;

/// <summary>The kiosk's jobs that the server answers, run through the Client's own ClientService against the real server.</summary>
[Collection("Database")]
public class KioskFeatureTests
{
    private const int Pepsi = 1;    // seeded product: price 30000, stock 100

    [Fact]
    public async Task KioskTransfersBalanceToAnotherMember()
    {
        using var server = new ServerHarness();
        var kiosk = await KioskWithMemberAsync(server, 1, "demo", "demo123");
        int bob = server.Db.AddMember(new Member { Username = "bob" }, "pw");

        var result = Next<(bool ok, decimal balance, string message)>(h => kiosk.TransferBalanceResult += (a, b, c) => h((a, b, c)));
        // 50000 covers 9000, though '50000' < '9000' as text.
        await kiosk.TransferBalanceAsync("demo123", "bob", 9000m);
        var (ok, balance, message) = await result;
        Assert.True(ok, message);
        Assert.Equal(41000m, balance);
        Assert.Equal(9000m, server.Db.GetMemberBalance(bob));
    }

    [Fact]
    public async Task KioskOrderIsAcceptedOrDeclined_ThePcHearsIt()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        var kiosk = await KioskWithMemberAsync(server, 1, "demo", "demo123");

        int accepted = await OrderAsync(admin, kiosk);
        var approval = Next<(bool ok, string message)>(h => kiosk.ProductRequestResult += (a, b) => h((a, b)), r => r.ok);
        await admin.SendAsync(MessageType.AcceptProductRequest, new { RequestId = accepted, PaymentMethodId = 0 });
        Assert.Equal("Your request was approved.", (await approval).message);

        int declined = await OrderAsync(admin, kiosk);
        var refusal = Next<(bool ok, string message)>(h => kiosk.ProductRequestResult += (a, b) => h((a, b)), r => r.message == "Your request was declined.");
        await admin.SendAsync(MessageType.DeclineProductRequest, new { RequestId = declined });
        Assert.False((await refusal).ok);

        var stored = server.Db.GetProductRequests(false);
        Assert.Equal(ProductRequestStatus.Accepted, stored.Single(r => r.Id == accepted).Status);
        Assert.Equal(ProductRequestStatus.Declined, stored.Single(r => r.Id == declined).Status);
        Assert.Equal(99, server.Db.GetProductStock(Pepsi));
    }

    [Fact]
    public async Task OrderForAProductTakenOffTheMenu_IsDeclinedAndCostsNothing()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        var kiosk = await KioskWithMemberAsync(server, 1, "demo", "demo123");
        int request = await OrderAsync(admin, kiosk);
        server.Db.DeleteProduct(Pepsi);

        var result = Next<(bool ok, string message)>(h => kiosk.ProductRequestResult += (a, b) => h((a, b)), r => r.message.StartsWith("Your request"));
        await admin.SendAsync(MessageType.AcceptProductRequest, new { RequestId = request, PaymentMethodId = 1 });
        Assert.False((await result).ok);
        Assert.Equal(50000m, server.Db.GetMemberByUsername("demo")!.Balance);
        Assert.Equal(ProductRequestStatus.Declined, server.Db.GetProductRequests(false).Single(r => r.Id == request).Status);
    }

    [Fact]
    public async Task KioskGiftsOffer_AdminApproves()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int giver = server.Db.AddMember(new Member { Username = "gina", FullName = "gina", Balance = 1000 }, "pw");
        int taker = server.Db.AddMember(new Member { Username = "tom", FullName = "tom" }, "pw");
        int package = server.Db.AddOfferPackage(new OfferPackage { Name = "Half off", Type = OfferType.Discount, PercentValue = 50 });
        int offer = server.Db.AssignOfferToMember(giver, package);
        var kiosk = await KioskWithMemberAsync(server, 1, "gina", "pw");

        // Another member's PC can't name gina as the giver.
        var other = await KioskWithMemberAsync(server, 2, "demo", "demo123");
        var refused = Next<string>(h => other.EmpPanelError += h);
        await other.SubmitGiftRequestAsync(giver, "tom", package);
        await refused;
        Assert.Empty(server.Db.GetPendingGiftRequests());

        var offers = Next<List<MemberOffer>>(h => kiosk.MemberOfferListReceived += h);
        await kiosk.RequestMemberOffersAsync(giver);
        Assert.Equal(offer, Assert.Single(await offers).Id);
        var sent = Next<string>(h => kiosk.EmpPanelSuccess += h);
        await kiosk.SubmitGiftRequestAsync(giver, "tom", package);
        await sent;
        var notify = await admin.ExpectAsync(MessageType.GiftRequestNotify);

        await admin.SendAsync(MessageType.ApproveGiftRequest, new { GiftRequestId = (int)notify["Id"]! });
        Assert.Empty(await admin.ExpectAsync(MessageType.GiftRequestList));
        Assert.Equal(taker, server.Db.GetMemberOfferById(offer)!.MemberId);
    }

    [Fact]
    public async Task KioskSeatRequest_AdminDecisionReachesKiosk()
    {
        // A server in a day-first culture still reads the kiosk's 1 June as 1 June.
        using var culture = ServerHarness.InCulture("tr-TR");
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int member = server.Db.AddMember(new Member { Username = "sam", FullName = "sam" }, "pw");
        var kiosk = await KioskAsync(server, 4);
        var start = new DateTime(DateTime.Now.Year + 1, 6, 1, 18, 0, 0);

        await kiosk.RequestBookingAsync(member, "sam", new List<int> { 4, 5 }, start, start.AddHours(1), "window seat");
        var request = await admin.ExpectAsync(MessageType.ClientBookingRequest);
        Assert.Equal(4, (int)request["ComputerNumber"]!);

        var decision = Next<(bool approved, string? note)>(h => kiosk.BookingRequestResultReceived += (a, n, _) => h((a, n)));
        await admin.SendAsync(MessageType.ClientBookingDecision, new { RequestId = (int)request["Id"]!, Approved = true, AdminNote = "see you" });
        Assert.Equal((true, "see you"), await decision);
        var stored = server.Db.GetClientBookingRequest((int)request["Id"]!)!;
        Assert.Equal(("Approved", start), (stored.Status, stored.StartTime));
    }

    [Fact]
    public async Task KioskHelpRequestAndMessageReply_ReachAdmin()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        var kiosk = await KioskAsync(server, 2);

        await kiosk.SendHelpRequestAsync(2, "ana", "mouse broken");
        Assert.Equal("mouse broken", (string?)(await admin.ExpectAsync(MessageType.HelpRequestAlert))["Message"]);

        await kiosk.SendMessageReplyAsync(2, "ana", "thanks");
        Assert.Equal("thanks", (string?)(await admin.ExpectAsync(MessageType.MessageReply))["ReplyText"]);
    }

    [Fact]
    public async Task KioskCommunityFeatures()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int member = server.Db.AddMember(new Member { Username = "kim", FullName = "kim", Balance = 1000 }, "pw");
        var kiosk = await KioskWithMemberAsync(server, 1, "kim", "pw");

        var board = Next<LeaderboardPayload>(h => kiosk.LeaderboardDataReceived += h, b => b.Period == LeaderboardPeriod.Monthly);
        await kiosk.RequestLeaderboardAsync(LeaderboardPeriod.Monthly, null);
        await board;
        var milestones = Next<MilestoneProgressInfo>(h => kiosk.MilestoneProgressReceived += h);
        await kiosk.GetMilestoneProgressAsync(member);
        await milestones;
        var transactions = Next<List<MemberTransactionItem>>(h => kiosk.MemberTransactionListReceived += h);
        await kiosk.GetMemberTransactionsAsync(member);
        await transactions;

        await kiosk.SubmitGameWishAsync(member, "kim", "Factorio", null);
        Assert.Equal("Factorio", (string?)(await admin.ExpectAsync(MessageType.GameWishAlert))["GameName"]);
        await kiosk.SetLeaderboardOptOutAsync(member, true);
        await kiosk.SetAccentColorAsync(member, "#FF8800|#2BE08B");
        await kiosk.AcceptRulesAsync(member);
        var online = Next<List<OnlineMemberInfo>>(h => kiosk.OnlineMemberListReceived += h);
        await kiosk.GetOnlineMembersAsync();
        Assert.Contains(await online, o => o.ComputerNumber == 1 && o.MemberName == "kim");

        var saved = server.Db.GetMemberById(member);
        Assert.True(saved.LeaderboardOptOut);
        Assert.Equal("#FF8800|#2BE08B", saved.AccentColor);
        Assert.True(saved.RulesAccepted);
    }

    [Fact]
    public async Task KioskThemeImageAndAppIcon()
    {
        using var server = new ServerHarness();
        var image = RandomNumberGenerator.GetBytes(400_000);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(AppPaths.ServerData, "BackgroundImages")).FullName, "bg.jpg"), image);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(AppPaths.ServerData, "AppImages")).FullName, "7.png"), new byte[] { 1, 2, 3 });
        var kiosk = await KioskAsync(server, 3);

        var chunks = new List<BackgroundVideoChunk>();
        var last = Next<BackgroundVideoChunk>(h => kiosk.BackgroundImageChunkReceived += c => { chunks.Add(c); h(c); }, c => chunks.Count == c.TotalChunks);
        await kiosk.RequestBackgroundImageAsync("bg.jpg");
        await last;
        Assert.Equal(image, chunks.OrderBy(c => c.ChunkIndex).SelectMany(c => Convert.FromBase64String(c.Data)));

        var icon = Next<(int appId, string ext, string data)>(h => kiosk.AppImageReceived += (id, _, ext, _, data) => h((id, ext, data)));
        await kiosk.RequestAppImageAsync(7, false);
        var (appId, ext, data) = await icon;
        Assert.Equal((7, ".png"), (appId, ext));
        Assert.Equal(new byte[] { 1, 2, 3 }, Convert.FromBase64String(data));
    }

    [Fact]
    public async Task PersonalFiles_UploadThenDownload()
    {
        using var server = new ServerHarness();
        server.Db.AddMember(new Member { Username = "pia", FullName = "pia", Balance = 1000 }, "pw");
        var kiosk = await KioskWithMemberAsync(server, 2, "pia", "pw");
        var bytes = RandomNumberGenerator.GetBytes(1000);
        string checksum = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        // as PersonalFilesService.UploadBytesAsync sends one file at logout
        var saved = Next<(string name, bool ok)>(h => kiosk.PersonalFileUploadCompleted += (n, ok, _) => h((n, ok)));
        await kiosk.SendPersonalFileUploadBeginAsync("Saves", bytes.Length, checksum);
        await kiosk.SendPersonalFileUploadChunkAsync(new PersonalFileChunk
        {
            ConfigName = "Saves", ChunkIndex = 0, TotalChunks = 1, TotalSize = bytes.Length, Checksum = checksum, Data = Convert.ToBase64String(bytes)
        });
        Assert.Equal(("Saves", true), await saved);

        // as PersonalFilesService.DownloadBytesAsync restores it at login
        var begin = Next<(string name, long size, string checksum)>(h => kiosk.PersonalFileDownloadBeginReceived += h);
        var chunk = Next<PersonalFileChunk>(h => kiosk.PersonalFileDownloadChunkReceived += h);
        await kiosk.RequestPersonalFileDownloadAsync("Saves");
        Assert.Equal(checksum, (await begin).checksum);
        Assert.Equal(bytes, Convert.FromBase64String((await chunk).Data));
    }

    // ── helpers ──

    /// <summary>The first value a ClientService event hands over (and the filter accepts), within five seconds.</summary>
    private static Task<T> Next<T>(Action<Action<T>> subscribe, Func<T, bool>? match = null)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(v => { if (match == null || match(v)) tcs.TrySetResult(v); });
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    /// <summary>The kiosk's ClientService connected for this PC; the server's pushes end with the harness.</summary>
    private static async Task<ClientService> KioskAsync(ServerHarness server, int pc)
    {
        var kiosk = new ClientService { ComputerNumber = pc };
        Assert.True(await kiosk.ConnectAsync("127.0.0.1", server.Port, null, null, null));
        return kiosk;
    }

    private static async Task<ClientService> KioskWithMemberAsync(ServerHarness server, int pc, string username, string password)
    {
        var kiosk = await KioskAsync(server, pc);
        var login = Next<(bool ok, string? message)>(h => kiosk.LoginResult += (ok, m, _) => h((ok, m)));
        await kiosk.LoginAsync(username, password);
        var (ok, message) = await login;
        Assert.True(ok, message);
        return kiosk;
    }

    /// <summary>One Pepsi ordered as the view model fills the request; the admin sees it and the kiosk gets the receipt.</summary>
    private static async Task<int> OrderAsync(Peer admin, ClientService kiosk)
    {
        var receipt = Next<string>(h => kiosk.ProductRequestResult += (_, m) => h(m), m => m.StartsWith("Request received"));
        await kiosk.RequestProductAsync(new ProductRequest { ProductId = Pepsi, ProductName = "Pepsi", Quantity = 1, UnitPrice = 30000m, ComputerNumber = 1 });
        var notice = await admin.ExpectAsync(MessageType.ProductRequestNotify);
        await receipt;
        return (int)notice["Id"]!;
    }
}
