using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Tests.Server;

/// <summary>Connection and session-start jobs, each sent as the Admin's AdminService or the kiosk's ClientService sends it (the kiosk's own jobs run through ClientService in KioskJobTests).</summary>
[Collection("Database")]
public class ConnectionJobTests
{
    [Fact]
    public async Task AdminReAuthenticates_WrongPasswordIsRefused()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();

        await admin.SendAsync(MessageType.AdminReAuth, new { Username = "admin", Password = "wrong" });
        var refused = await admin.ExpectAsync(MessageType.AdminReAuthResponse);
        Assert.False((bool)refused["Success"]!);
        Assert.False(string.IsNullOrEmpty((string?)refused["Message"]));

        await admin.SendAsync(MessageType.AdminReAuth, new { Username = "admin", Password = "admin" });
        Assert.True((bool)(await admin.ExpectAsync(MessageType.AdminReAuthResponse))["Success"]!);
        Assert.Equal("admin", (string?)(await admin.ExpectAsync(MessageType.EmployeeProfile))["Username"]);
    }

    [Fact]
    public async Task KioskDisconnects_AdminsSeeThePcOffline()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        var kiosk = await ConnectedKioskAsync(server, admin, 1);
        // The staff list pushed to the PC names the admin without a password hash.
        var staff = await kiosk.ExpectAsync(MessageType.EmployeeHashList);
        Assert.Equal("admin", (string?)Assert.Single(staff)["Username"]);
        Assert.Null(staff[0]!["PasswordHash"]);

        kiosk.Dispose();
        var status = await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == 1 && !(bool)c["IsConnected"]!);
        Assert.Equal((int)ComputerStatus.Offline, (int)status["Status"]!);
    }

    [Fact]
    public async Task PrepaidPaidUpFront_SessionIsPaidAtStart()
    {
        using var server = new ServerHarness(db => db.EnsureDefaultPricingProfile());
        using var admin = await server.AdminAsync();
        using var kiosk = await ConnectedKioskAsync(server, admin, 1);

        await admin.SendAsync(MessageType.StartPrepaidPaid, new { ComputerNumber = 1, Minutes = 30, PaymentMethodId = 1, PlayerCount = 1, BypassGuestDebt = false });
        await kiosk.ExpectAsync(MessageType.SessionStarted);
        await admin.ExpectAsync(MessageType.Success);

        var open = Assert.Single(server.Db.GetOpenSessions());
        Assert.Equal(SessionType.Prepaid, open.Type);
        var row = server.Db.GetSession(open.Id)!;
        Assert.True(row.IsPaid);
        Assert.NotNull(row.DatePaid);
    }

    [Fact]
    public async Task PostpaidForGuestAndForMember()
    {
        int saraId = 0;
        using var server = new ServerHarness(db => { db.EnsureDefaultPricingProfile(); saraId = AddMember(db, "sara", "pw1", 100000m); });
        using var admin = await server.AdminAsync();
        using var kiosk1 = await ConnectedKioskAsync(server, admin, 1);
        using var kiosk2 = await ConnectedKioskAsync(server, admin, 2);

        await admin.SendAsync(MessageType.StartPostpaidSession, new { ComputerNumber = 1, MemberName = "Guest", MemberId = (int?)null, PlayerCount = 1, BypassGuestDebt = false, Username = (string?)null });
        Assert.True((bool)(await kiosk1.ExpectAsync(MessageType.SessionStarted))["IsGuestSession"]!);
        await admin.ExpectAsync(MessageType.Success);

        await admin.SendAsync(MessageType.StartPostpaidSession, new { ComputerNumber = 2, MemberName = "sara", MemberId = (int?)null, PlayerCount = 1, BypassGuestDebt = false, Username = "sara" });
        Assert.Equal(saraId, (int)(await kiosk2.ExpectAsync(MessageType.SessionStarted))["MemberId"]!);
        await admin.ExpectAsync(MessageType.Success);

        var open = server.Db.GetOpenSessions();
        Assert.Equal(2, open.Count);
        Assert.All(open, s => Assert.Equal(SessionType.Postpaid, s.Type));
        Assert.Contains(open, s => s.ComputerNumber == 2 && s.MemberId == saraId);
    }

    [Fact]
    public async Task AdminLogsMemberOntoPc()
    {
        int saraId = 0;
        using var server = new ServerHarness(db => { db.EnsureDefaultPricingProfile(); saraId = AddMember(db, "sara", "pw1", 100000m); });
        using var admin = await server.AdminAsync();
        using var kiosk = await ConnectedKioskAsync(server, admin, 1);

        await admin.SendAsync(MessageType.AdminLoginUser, new { ComputerNumber = 1, Username = "sara" });
        Assert.Equal(saraId, (int)(await kiosk.ExpectAsync(MessageType.SessionStarted))["MemberId"]!);
        await admin.ExpectAsync(MessageType.Success);

        var open = Assert.Single(server.Db.GetOpenSessions());
        Assert.Equal(saraId, open.MemberId);
        Assert.Equal(SessionType.Member, open.Type);
    }

    [Fact]
    public async Task BatchStartPrepaidAndPostpaid()
    {
        using var server = new ServerHarness(db => db.EnsureDefaultPricingProfile());
        using var admin = await server.AdminAsync();
        using var kiosk1 = await ConnectedKioskAsync(server, admin, 1);
        using var kiosk2 = await ConnectedKioskAsync(server, admin, 2);
        using var kiosk3 = await ConnectedKioskAsync(server, admin, 3);

        await admin.SendAsync(MessageType.BatchStartPrepaidSession, new { ComputerNumbers = new List<int> { 1, 2 }, Minutes = 30, PlayerCount = 1, PaymentMethodId = (int?)null, BypassGuestDebt = false });
        await kiosk1.ExpectAsync(MessageType.SessionStarted);
        await kiosk2.ExpectAsync(MessageType.SessionStarted);
        Assert.Contains("2 device", (string?)(await admin.ExpectAsync(MessageType.Success))["Message"]);

        await admin.SendAsync(MessageType.BatchStartPostpaidSession, new { ComputerNumbers = new List<int> { 3 }, PlayerCount = 1, BypassGuestDebt = false });
        await kiosk3.ExpectAsync(MessageType.SessionStarted);
        await admin.ExpectAsync(MessageType.Success);

        var open = server.Db.GetOpenSessions();
        Assert.Equal(2, open.Count(s => s.Type == SessionType.Prepaid));
        Assert.Single(open, s => s.Type == SessionType.Postpaid && s.ComputerNumber == 3);
    }

    /// <summary>A kiosk for PC n, returned once the admins have seen it connected.</summary>
    internal static async Task<Peer> ConnectedKioskAsync(ServerHarness server, Peer admin, int number)
    {
        var kiosk = await server.KioskAsync(number);
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == number && (bool)c["IsConnected"]!);
        return kiosk;
    }

    internal static int AddMember(DatabaseService db, string username, string password, decimal balance, bool firstLogin = false) =>
        db.AddMember(new Member { Username = username, FullName = username, Balance = balance }, password, firstLogin);

    /// <summary>Saves a pricing profile and links it to a device type, as the server's device-type editor does.</summary>
    internal static PricingProfile LinkProfile(DatabaseService db, int deviceTypeInt, PricingProfile profile)
    {
        profile.Id = db.SavePricingProfile(profile);
        var type = db.GetDeviceTypeDefinitions().First(d => d.DeviceTypeInt == deviceTypeInt);
        type.PricingProfileId = profile.Id;
        db.UpdateDeviceType(type);
        return profile;
    }
}
