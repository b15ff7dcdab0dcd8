using Newtonsoft.Json.Linq;
using Rennetor.Client.Services;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Tests.Server;

/// <summary>Session tick, move, player count, time credit, resume and PC control; the kiosk side runs through ClientService except in the screenshot and command-reply jobs (offline sessions run through ClientService in KioskJobTests).</summary>
[Collection("Database")]
public class PcControlJobTests
{
    /// <summary>An admin and a kiosk for each PC number, the admin having seen each kiosk connect.</summary>
    internal static async Task<(Peer Admin, Peer[] Kiosks)> ConnectedAsync(ServerHarness server, params int[] numbers)
    {
        var admin = await server.AdminAsync();
        var kiosks = new Peer[numbers.Length];
        for (int i = 0; i < numbers.Length; i++)
        {
            int n = numbers[i];
            kiosks[i] = await server.KioskAsync(n);
            await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == n && (bool)c["IsConnected"]!);
        }
        return (admin, kiosks);
    }

    /// <summary>An admin and the kiosk's ClientService for each PC number, the admin having seen each kiosk connect.</summary>
    internal static async Task<(Peer Admin, ClientService[] Kiosks)> ConnectedKiosksAsync(ServerHarness server, params int[] numbers)
    {
        var admin = await server.AdminAsync();
        var kiosks = new ClientService[numbers.Length];
        for (int i = 0; i < numbers.Length; i++)
        {
            int n = numbers[i];
            kiosks[i] = new ClientService { ComputerNumber = n };
            Assert.True(await kiosks[i].ConnectAsync("127.0.0.1", server.Port, null, null, null));
            await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == n && (bool)c["IsConnected"]!);
        }
        return (admin, kiosks);
    }

    /// <summary>The first value a ClientService (or server) event hands over, and the filter accepts, within five seconds.</summary>
    internal static Task<T> Next<T>(Action<Action<T>> subscribe, Func<T, bool>? match = null)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(v => { if (match == null || match(v)) tcs.TrySetResult(v); });
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    internal static async Task<Session> StartPrepaidAsync(ServerHarness server, Peer admin, int number, int minutes)
    {
        await admin.SendAsync(MessageType.StartPrepaidSession, new { ComputerNumber = number, Minutes = minutes, PlayerCount = 1, BypassGuestDebt = false });
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == number && (int)c["Status"]! == (int)ComputerStatus.InUse);
        await admin.ExpectAsync(MessageType.Success);
        return server.Db.GetOpenSessions().Single(s => s.ComputerNumber == number);
    }

    private static int Member(ServerHarness server, string username) =>
        server.Db.AddMember(new Member { Username = username, FullName = username }, "pw");

    [Fact]
    public async Task TickSendsTimeAndReprices()
    {
        using var server = new ServerHarness();
        var (admin, k) = await ConnectedKiosksAsync(server, 1);
        var time = Next<int>(h => k[0].TimeUpdated += (remaining, _) => h(remaining));
        var session = await StartPrepaidAsync(server, admin, 1, 30);
        Assert.InRange(await time, 1790, 1800);

        // The sixtieth tick re-prices the session; skip ahead to it rather than wait a minute.
        var cost = Next<decimal>(h => k[0].SessionCostUpdated += (now, _) => h(now));
        server.Sessions.GetActiveSession(session.ComputerId)!.TickCount = 59;
        await cost;
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == 1 && c["CurrentEstimatedCost"]!.Type != JTokenType.Null);
    }

    [Fact]
    public async Task PostpaidSessionMovesToAnotherPc()
    {
        using var server = new ServerHarness();
        var (admin, k) = await ConnectedKiosksAsync(server, 1, 2);
        var started = Next<SessionInfo>(h => k[0].SessionStarted += h);
        await admin.SendAsync(MessageType.StartPostpaidSession, new { ComputerNumber = 1, MemberName = "Guest", MemberId = (int?)null, PlayerCount = 1, BypassGuestDebt = false, Username = (string?)null });
        await started;
        var source = Assert.Single(server.Db.GetOpenSessions());

        var stopped = Next<bool>(h => k[0].SessionStopped += () => h(true));
        var arrived = Next<SessionInfo>(h => k[1].SessionStarted += h);
        await admin.SendAsync(MessageType.MoveSession, new { SourceNumber = 1, TargetNumber = 2, PlayerCount = 0 });
        await admin.ExpectAsync(MessageType.Success);
        await stopped;
        Assert.Equal("Postpaid", (await arrived).SessionType);
        var moved = Assert.Single(server.Db.GetOpenSessions());
        Assert.Equal((2, SessionType.Postpaid), (moved.ComputerNumber, moved.Type));
        Assert.NotNull(server.Db.GetSession(source.Id)!.EndTime);
    }

    [Fact]
    public async Task PlayerCountChangesOnAPlayStation()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        await StartPrepaidAsync(server, admin, 9, 60);

        await admin.SendAsync(MessageType.ChangePlayerCount, new { ComputerNumber = 9, NewPlayerCount = 2 });
        await admin.ExpectAsync(MessageType.Success, p => ((string?)p["Message"])!.StartsWith("Player count changed"));
        Assert.Equal(2, Assert.Single(server.Db.GetOpenSessions()).PlayerCount);
    }

    [Fact]
    public async Task TimeCreditAddedSingleAndBatch()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        int ana = Member(server, "ana");

        await admin.SendAsync(MessageType.AddTimeCredit, new { MemberId = ana, Amount = 50m, IsPaid = false, Notes = "", PaymentMethodId = (int?)null });
        Assert.Single((JArray)await admin.ExpectAsync(MessageType.TimeCreditList));
        await admin.ExpectAsync(MessageType.Success);

        await admin.SendAsync(MessageType.BatchAddTimeCredit, new { Items = new[] { new { MemberId = ana, Amount = 20m } }, IsPaid = false, Notes = "", PaymentMethodId = (int?)null });
        await admin.ExpectAsync(MessageType.Success);
        Assert.Equal(70m, server.Db.GetTimeCredits(ana).Sum(c => c.Amount));
    }

    [Fact]
    public async Task EndedSessionResumesOnAnotherPc()
    {
        using var server = new ServerHarness();
        var (admin, k) = await ConnectedKiosksAsync(server, 1, 2);
        var session = await StartPrepaidAsync(server, admin, 1, 30);
        await admin.SendAsync(MessageType.StopSession, new { ComputerNumber = 1 });
        await admin.ExpectAsync(MessageType.SessionEndedNotify);

        var started = Next<SessionInfo>(h => k[1].SessionStarted += h);
        await admin.SendAsync(MessageType.ResumeSession, new { SessionId = session.Id, TargetComputerNumber = 2 });
        await admin.ExpectAsync(MessageType.Success);
        Assert.InRange((await started).TimeRemainingSeconds, 1700, 1800);
        var resumed = Assert.Single(server.Db.GetOpenSessions());
        Assert.Equal((session.Id, 2), (resumed.Id, resumed.ComputerNumber));
    }

    [Fact]
    public async Task PcLocksAndUnlocks()
    {
        using var server = new ServerHarness();
        var (admin, k) = await ConnectedKiosksAsync(server, 1);

        var locked = Next<string>(h => k[0].ComputerLocked += h);
        await admin.SendAsync(MessageType.LockComputer, new { ComputerNumber = 1 });
        Assert.Equal("locked", await locked);
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Status"]! == (int)ComputerStatus.Locked);

        var unlocked = Next<bool>(h => k[0].ComputerUnlocked += () => h(true));
        await admin.SendAsync(MessageType.UnlockComputer, new { ComputerNumber = 1 });
        await unlocked;
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Status"]! == (int)ComputerStatus.Free);
    }

    [Fact]
    public async Task ReserveAndOutOfOrderAreStored()
    {
        using var server = new ServerHarness();
        var (admin, k) = await ConnectedKiosksAsync(server, 1, 2);

        var reasons = Task.WhenAll(Next<string>(h => k[0].ComputerLocked += h), Next<string>(h => k[1].ComputerLocked += h));
        await admin.SendAsync(MessageType.ReserveComputer, new { ComputerNumber = 1 });
        await admin.SendAsync(MessageType.MarkOutOfOrder, new { ComputerNumber = 2 });
        Assert.Equal(new[] { "reserved", "outoforder" }, await reasons);
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == 2 && (bool)c["IsOutOfOrder"]!);
        var stored = server.Db.GetComputers();
        Assert.True(stored.Single(c => c.Number == 1).IsReserved);
        Assert.True(stored.Single(c => c.Number == 2).IsOutOfOrder);

        var freed = Task.WhenAll(k.Select(kiosk => Next<bool>(h => kiosk.ComputerUnlocked += () => h(true))));
        await admin.SendAsync(MessageType.UnreserveComputer, new { ComputerNumber = 1 });
        await admin.SendAsync(MessageType.UnmarkOutOfOrder, new { ComputerNumber = 2 });
        await freed;
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == 2 && !(bool)c["IsOutOfOrder"]! && (int)c["Status"]! == (int)ComputerStatus.Free);
        Assert.DoesNotContain(server.Db.GetComputers(), c => c.IsReserved || c.IsOutOfOrder);
    }

    [Fact]
    public async Task BatchShutdownReachesEachConnectedPc()
    {
        using var server = new ServerHarness();
        var (admin, k) = await ConnectedAsync(server, 1, 2);

        await admin.SendAsync(MessageType.BatchComputerCommand, new { ComputerNumbers = new List<int> { 1, 2 }, Action = "Shutdown", Text = "" });
        foreach (var kiosk in k)
            await kiosk.ExpectAsync(MessageType.MessageReceived, p => (string?)p["Message"] == "__CMD__SHUTDOWN");
        var ok = await admin.ExpectAsync(MessageType.Success);
        Assert.Equal("Shutdown sent to 2 device(s).", (string?)ok["Message"]);
    }

    [Fact]
    public async Task MessageAndCommandReplyReachTheAskingAdmin()
    {
        using var server = new ServerHarness();
        var (asker, k) = await ConnectedAsync(server, 1);
        using var other = await server.AdminAsync();

        await asker.SendAsync(MessageType.SendMessage, new { ComputerNumber = 1, Message = "hello" });
        await k[0].ExpectAsync(MessageType.MessageReceived, p => (string?)p["Message"] == "hello");
        await asker.ExpectAsync(MessageType.Success);
        Assert.Contains(server.Db.GetLogs(), l => l.Action == "admin_message_sent");

        await asker.SendAsync(MessageType.SendMessage, new { ComputerNumber = 1, Message = "__CMD__SCREENSHOT" });
        await k[0].ExpectAsync(MessageType.MessageReceived, p => (string?)p["Message"] == "__CMD__SCREENSHOT");
        await k[0].SendAsync(MessageType.ScreenshotData, new { ComputerNumber = 1, ImageBase64 = "AAAA" });
        var shot = await asker.ExpectAsync(MessageType.ScreenshotData);
        Assert.Equal("AAAA", (string?)shot["ImageBase64"]);

        await other.SendAsync(MessageType.GetComputerList, new { });
        await other.ExpectAsync(MessageType.ComputerList);
        Assert.DoesNotContain(MessageType.ScreenshotData, other.Received());
    }

    [Fact]
    public async Task SafeShutdownIsToldToAdmins()
    {
        using var server = new ServerHarness();
        var (admin, k) = await ConnectedKiosksAsync(server, 1);

        await k[0].SendSafeShutdownAsync();
        var notice = await admin.ExpectAsync(MessageType.SafeShutdown);
        Assert.Equal(1, (int)notice["ComputerNumber"]!);
    }

    [Fact]
    public async Task KioskAdminModeShowsOnTheDashboard()
    {
        using var server = new ServerHarness();
        var (admin, k) = await ConnectedKiosksAsync(server, 1);

        await k[0].SendAdminModeAsync(true);
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == 1 && (bool)c["IsAdminMode"]!);
    }

    [Fact]
    public async Task SecurityOffFromTheAdminIsNotAdminMode()
    {
        using var server = new ServerHarness();
        var (admin, k) = await ConnectedKiosksAsync(server, 1);
        bool adminMode = false;
        k[0].EnterAdminModeRequested += () => adminMode = true;

        // The message sent after SEC_OFF reaches the kiosk after it, so SEC_OFF has been handled by then.
        var after = Next<string>(h => k[0].MessageReceived += h);
        await admin.SendAsync(MessageType.SendMessage, new { ComputerNumber = 1, Message = "__CMD__SEC_OFF" });
        await admin.SendAsync(MessageType.SendMessage, new { ComputerNumber = 1, Message = "hello" });
        Assert.Equal("hello", await after);
        Assert.False(adminMode);
    }

    [Fact]
    public async Task TelemetryIsStoredAndShown()
    {
        using var server = new ServerHarness();
        var (admin, k) = await ConnectedKiosksAsync(server, 1);
        int ana = Member(server, "ana");
        var session = await StartPrepaidAsync(server, admin, 1, 30);

        await k[0].ReportAppLaunchAsync(ana, "ana", 1, "Game");
        await k[0].ReportAppExitAsync(ana, 1, 120);
        await k[0].SendMouseSpeedAsync(15);
        await k[0].ReportRunningAppsAsync(new List<string> { "steam", "discord" });
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (string?)c["RunningApps"] == "steam, discord");

        Assert.Equal(120, Assert.Single(server.Db.GetLeaderboard(LeaderboardPeriod.AllTime)).TotalSeconds);
        Assert.Equal(15, server.Db.GetMemberById(session.MemberId!.Value).MouseSpeed);
    }
}
