using Newtonsoft.Json.Linq;
using Rennetor.Client.Services;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Tests.Server;

/// <summary>The kiosk's main jobs (connect, sign-up, login, logout, staff at the kiosk, offline sessions), run through the Client's own ClientService against the real server.</summary>
[Collection("Database")]
public class KioskJobTests
{
    [Fact]
    public async Task KioskConnectsAndGetsPushes_UnknownPcIsRefused()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        var kiosk = new ClientService { ComputerNumber = 1 };
        var apps = Next<List<ClientApp>>(h => kiosk.AppListReceived += h);
        var profile = Next<SecurityProfile>(h => kiosk.SecurityProfileReceived += (p, _) => h(p));
        var flags = Next<ClientFeatureFlags>(h => kiosk.FeatureFlagsReceived += h);
        string? pinned = null;

        Assert.True(await kiosk.ConnectAsync("127.0.0.1", server.Port, null, null, thumb => pinned = thumb));
        Assert.False(string.IsNullOrEmpty(pinned));
        await Task.WhenAll(apps, profile, flags);
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == 1 && (bool)c["IsConnected"]!);

        var stranger = new ClientService { ComputerNumber = 999 };
        var refusal = Next<string>(h => stranger.ComputerLocked += h);
        Assert.True(await stranger.ConnectAsync("127.0.0.1", server.Port, null, pinned, null));
        Assert.Equal("notfound", await refusal);
    }

    [Fact]
    public async Task MemberLogsInAtKiosk_WrongPasswordIsRefused()
    {
        using var server = new ServerHarness(db => { db.EnsureDefaultPricingProfile(); AddMember(db, "sara", "pw1"); });
        var kiosk = await KioskAsync(server, 1);

        var refused = NextLogin(kiosk);
        await kiosk.LoginAsync("sara", "nope");
        Assert.False((await refused).ok);

        var login = NextLogin(kiosk);
        await kiosk.LoginAsync("sara", "pw1");
        var (ok, message, info) = await login;
        Assert.True(ok, message);
        var open = Assert.Single(server.Db.GetOpenSessions());
        Assert.Equal((open.Id, open.MemberId, "Member"), (info!.SessionId, (int?)info.MemberId, info.SessionType));
        Assert.Equal(SessionType.Member, open.Type);
        Assert.Equal(server.Db.GetMemberByUsername("sara").Id, open.MemberId);
    }

    [Fact]
    public async Task FirstLoginProfileIsSetThenMemberLogsIn()
    {
        using var server = new ServerHarness(db => { db.EnsureDefaultPricingProfile(); AddMember(db, "newbie", "", firstLogin: true); });
        var kiosk = await KioskAsync(server, 1);

        var required = Next<FirstLoginInfo>(h => kiosk.FirstLoginRequired += h);
        await kiosk.LoginAsync("newbie", "");
        var first = await required;
        Assert.Equal(("newbie", false), (first.Username, first.NeedsPasswordReset));

        // The server completes the profile and asks for a fresh login.
        var setup = NextLogin(kiosk);
        await kiosk.SubmitFirstLoginAsync(first.MemberId, "New Bie", "0912", "secret1", false, "2000-01-31");
        Assert.False((await setup).ok);
        var member = server.Db.GetMemberById(first.MemberId);
        Assert.False(member.IsFirstLogin);
        Assert.Equal(("New Bie", "0912"), (member.FullName, member.Phone));

        var login = NextLogin(kiosk);
        await kiosk.LoginAsync("newbie", "secret1");
        Assert.True((await login).ok);
    }

    [Fact]
    public async Task MemberLogsOut_SessionEndsAndIsSettledFromWallet()
    {
        using var server = new ServerHarness(db =>
        {
            ConnectionJobTests.LinkProfile(db, 0, new PricingProfile { Name = "Fee", BaseRatePerHour = 60000m, StartFee = 5000m });
            AddMember(db, "sara", "pw1");
        });
        using var admin = await server.AdminAsync();
        var kiosk = await KioskAsync(server, 1);
        var login = NextLogin(kiosk);
        await kiosk.LoginAsync("sara", "pw1");
        int sessionId = (await login).info!.SessionId;

        var stopped = Next<bool>(h => kiosk.SessionStopped += () => h(true));
        await kiosk.LogoutAsync();
        await stopped;
        var ended = await admin.ExpectAsync(MessageType.SessionEndedNotify);
        Assert.Equal((sessionId, "sara"), ((int)ended["SessionId"]!, (string?)ended["MemberName"]));

        var row = server.Db.GetSession(sessionId)!;
        Assert.NotNull(row.EndTime);
        Assert.True(row.IsPaid);
        Assert.True(row.TotalCost >= 5000m);
        Assert.Equal(100000m - row.TotalCost, server.Db.GetMemberByUsername("sara").Balance);
        Assert.Empty(server.Db.GetOpenSessions());
    }

    [Fact]
    public async Task StartFeeStaysOutOfTheBudget_AndIsTakenWithTheTimePlayed()
    {
        using var server = new ServerHarness(db =>
        {
            ConnectionJobTests.LinkProfile(db, 0, new PricingProfile { Name = "Fee", BaseRatePerHour = 60000m, StartFee = 5000m });
            AddMember(db, "sara", "pw1");
        });
        var kiosk = await KioskAsync(server, 1);
        var login = NextLogin(kiosk);
        await kiosk.LoginAsync("sara", "pw1");
        var row = server.Db.GetSession((await login).info!.SessionId)!;
        var active = server.Sessions.GetActiveSession(row.ComputerId)!;
        // 100000 less the 5000 fee buys 95 minutes at 60000 an hour.
        Assert.InRange(active.Session.TimeRemainingSeconds, 5690, 5700);

        active.TrueStart = DateTime.Now.AddMinutes(-10);
        var stopped = Next<bool>(h => kiosk.SessionStopped += () => h(true));
        await kiosk.LogoutAsync();
        await stopped;

        row = server.Db.GetSession(row.Id)!;
        Assert.True(row.IsPaid);
        Assert.True(row.TotalCost >= 15000m);
        Assert.Equal(100000m - row.TotalCost, server.Db.GetMemberByUsername("sara").Balance);
    }

    [Fact]
    public async Task StaffAtKiosk_GuestSessionUnlockAndMemberLogin()
    {
        int saraId = 0;
        using var server = new ServerHarness(db =>
        {
            db.EnsureDefaultPricingProfile();
            saraId = AddMember(db, "sara", "pw1");
            db.SetMemberLocked(saraId, true);
        });
        var kiosk1 = await KioskAsync(server, 1);
        var kiosk2 = await KioskAsync(server, 2);

        var staff = Next<(bool ok, string name, string permissions)>(h => kiosk1.EmployeeLoginResult += (a, b, c) => h((a, b, c)));
        await kiosk1.EmployeeLoginAsync("admin", "admin");
        var (ok, name, permissions) = await staff;
        Assert.True(ok, name);
        Assert.Equal("*", permissions);

        var guest = Next<SessionInfo>(h => kiosk1.SessionStarted += h);
        await kiosk1.EmpStartGuestSessionAsync(false, 0);
        Assert.Equal((true, "Postpaid"), ((await guest).IsGuest, (await guest).SessionType));

        var unlocked = Next<string>(h => kiosk2.EmpPanelSuccess += h);
        await kiosk2.EmpUnlockMemberAsync("sara");
        await unlocked;
        Assert.False(server.Db.GetMemberById(saraId).IsLocked);

        var member = Next<SessionInfo>(h => kiosk2.SessionStarted += h);
        await kiosk2.EmpAdminLoginAsync("sara");
        Assert.Equal((saraId, false), ((await member).MemberId, (await member).IsGuest));

        var open = server.Db.GetOpenSessions();
        Assert.Equal(2, open.Count);
        Assert.Contains(open, s => s.ComputerNumber == 1 && s.Type == SessionType.Postpaid && s.MemberId != saraId);
        Assert.Contains(open, s => s.ComputerNumber == 2 && s.MemberId == saraId);
    }

    [Fact]
    public async Task OfflineReportsAreApplied_LocalSessionCountsDown()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        var kiosk = new ClientService { ComputerNumber = 1 };

        // A record as the view model keeps it in offline_sessions.json, sent with the hello: it ended 4 minutes ago.
        var ended = DateTime.Now.AddMinutes(-4);
        var pending = new JArray(JObject.FromObject(new
        {
            SessionId = -1, ComputerNumber = 1, StartTime = ended.AddMinutes(-3).ToString("o"),
            EndTime = ended.ToString("o"), ActualSeconds = 180, LogoutRequested = true
        }));
        var helloAck = Next<bool>(h => kiosk.OfflineReportAckReceived += () => h(true));
        Assert.True(await kiosk.ConnectAsync("127.0.0.1", server.Port, pending, null, null));
        await helloAck;
        var fromHello = server.Db.GetSession((int)(await admin.ExpectAsync(MessageType.SessionEndedNotify))["SessionId"]!)!;
        Assert.Equal((1, 3, ended), (fromHello.ComputerNumber, fromHello.UsedMinutes, fromHello.EndTime));
        // The record is on the PC guest's bill.
        Assert.True(fromHello.TotalCost > 0);
        Assert.Equal(fromHello.TotalCost, server.Db.GetMemberWithOutstanding(fromHello.MemberId!.Value).Outstanding);

        // A session started on the kiosk while offline: the server counts it down, then the report ends it.
        var stopped = Next<bool>(h => kiosk.SessionStopped += () => h(true));
        await kiosk.NotifyLocalSessionAsync("Prepaid", 2, 0, DateTime.Now);
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Status"]! == (int)ComputerStatus.InUse);
        await stopped;

        var ack = Next<bool>(h => kiosk.OfflineReportAckReceived += () => h(true));
        await kiosk.SendOfflineReportAsync(-1, 120, true, DateTime.Now.ToString("o"));
        await ack;
        var row = server.Db.GetSession((int)(await admin.ExpectAsync(MessageType.SessionEndedNotify))["SessionId"]!)!;
        Assert.Equal((1, 2), (row.ComputerNumber, row.UsedMinutes));
        Assert.NotNull(row.EndTime);
    }

    // ── helpers ──

    /// <summary>The first value a ClientService event hands over, within five seconds.</summary>
    private static Task<T> Next<T>(Action<Action<T>> subscribe)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(v => tcs.TrySetResult(v));
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    private static Task<(bool ok, string? message, SessionInfo? info)> NextLogin(ClientService kiosk) =>
        Next<(bool ok, string? message, SessionInfo? info)>(h => kiosk.LoginResult += (a, b, c) => h((a, b, c)));

    /// <summary>The kiosk's ClientService connected for this PC, trusting the server's certificate on first use.</summary>
    private static async Task<ClientService> KioskAsync(ServerHarness server, int pc)
    {
        var kiosk = new ClientService { ComputerNumber = pc };
        Assert.True(await kiosk.ConnectAsync("127.0.0.1", server.Port, null, null, _ => { }));
        return kiosk;
    }

    private static int AddMember(DatabaseService db, string username, string password, bool firstLogin = false) =>
        ConnectionJobTests.AddMember(db, username, password, 100000m, firstLogin);
}
