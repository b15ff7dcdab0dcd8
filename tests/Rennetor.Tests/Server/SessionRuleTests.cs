using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using static Rennetor.Tests.Server.PcControlJobTests;

namespace Rennetor.Tests.Server;

/// <summary>The rules the session jobs rest on: expiry, time credit, move and offline reports.</summary>
[Collection("Database")]
public class SessionRuleTests
{
    [Fact]
    public async Task PrepaidExpiry_StopsThePcAndTracksTheLogout()
    {
        using var server = new ServerHarness();
        var (admin, k) = await ConnectedAsync(server, 1);
        var session = await StartPrepaidAsync(server, admin, 1, 30);

        // The next tick finds no time left.
        var active = server.Sessions.GetActiveSession(session.ComputerId)!;
        lock (active.TickLock) active.InitialSeconds = 0;
        await k[0].ExpectAsync(MessageType.SessionStopped);
        await admin.ExpectAsync(MessageType.SessionEndedNotify, n => (int)n["ComputerNumber"]! == 1);
        // The unpaid list goes out after the logout is tracked.
        await admin.ExpectAsync(MessageType.UnpaidSessionList);

        Assert.NotNull(server.Db.GetSession(session.Id)!.EndTime);
        Assert.Contains(session.MemberId!.Value, server.Db.GetTrackedLogouts().Keys);
    }

    [Fact]
    public async Task TimeCredit_ExtendsTheRunningSession_ResolvedCreditIsNotResumed()
    {
        using var server = new ServerHarness();
        var (admin, k) = await ConnectedAsync(server, 1);
        var session = await StartPrepaidAsync(server, admin, 1, 30);

        // An hour's worth of credit buys an hour more on the running session.
        await admin.SendAsync(MessageType.AddTimeCredit, new { MemberId = session.MemberId, Amount = Math.Max(1m, session.RatePerHour), IsPaid = false, Notes = "", PaymentMethodId = (int?)null });
        await k[0].ExpectAsync(MessageType.TimeUpdate, t => (int)t["TimeRemainingSeconds"]! > 5300);
        await admin.ExpectAsync(MessageType.Success, p => ((string?)p["Message"])!.StartsWith("Time credit"));

        await admin.SendAsync(MessageType.StopSession, new { ComputerNumber = 1 });
        await admin.ExpectAsync(MessageType.SessionEndedNotify);
        await admin.SendAsync(MessageType.ResolveTimeCredit, new { SessionId = session.Id });
        await admin.ExpectAsync(MessageType.Success, p => (string?)p["Message"] == "Marked as done.");
        Assert.True(server.Db.GetSession(session.Id)!.TimeCreditResolved);

        await admin.SendAsync(MessageType.ResumeSession, new { SessionId = session.Id, TargetComputerNumber = 1 });
        var refusal = await admin.ExpectAsync(MessageType.Error);
        Assert.Contains("written off", (string?)refusal["Message"]);
        Assert.Empty(server.Db.GetOpenSessions());
    }

    [Fact]
    public async Task Move_KeepsTheSessionsRemainingTimeAndPayment()
    {
        using var server = new ServerHarness(db => db.EnsureDefaultPricingProfile());
        var (admin, k) = await ConnectedAsync(server, 1, 2);
        // The block is paid in cash up front.
        await admin.SendAsync(MessageType.StartPrepaidPaid, new { ComputerNumber = 1, Minutes = 30, PaymentMethodId = 1, PlayerCount = 1, BypassGuestDebt = false });
        await admin.ExpectAsync(MessageType.Success);
        var source = Assert.Single(server.Db.GetOpenSessions());

        await admin.SendAsync(MessageType.MoveSession, new { SourceNumber = 1, TargetNumber = 2, PlayerCount = 0 });
        var started = await k[1].ExpectAsync(MessageType.SessionStarted);
        Assert.InRange((int)started["RemainingSeconds"]!, 1790, 1800);
        var tick = await k[1].ExpectAsync(MessageType.TimeUpdate);
        Assert.InRange((int)tick["TimeRemainingSeconds"]!, 1785, 1800);

        var moved = Assert.Single(server.Db.GetOpenSessions());
        Assert.Equal((2, SessionType.Prepaid, source.MemberId), (moved.ComputerNumber, moved.Type, moved.MemberId));
        Assert.True(server.Db.GetSession(source.Id)!.TimeCreditResolved);

        // The moved block stays paid: stopping it leaves the guest owing nothing.
        await admin.SendAsync(MessageType.StopSession, new { ComputerNumber = 2 });
        await admin.ExpectAsync(MessageType.SessionEndedNotify, n => (int)n["ComputerNumber"]! == 2);
        Assert.True(server.Db.GetSession(moved.Id)!.IsPaid);
        Assert.Equal(0m, server.Db.GetMemberWithOutstanding(source.MemberId!.Value).Outstanding);
    }

    [Fact]
    public async Task OfflineReport_InTheHello_EndsTheRunningSessionOnce()
    {
        using var server = new ServerHarness();
        var (admin, _) = await ConnectedAsync(server, 1);
        var session = await StartPrepaidAsync(server, admin, 1, 30);

        // The kiosk logged out while cut off and reports it when it connects again.
        using var kiosk = await server.ConnectAsync();
        await kiosk.SendAsync(MessageType.ClientConnect, new
        {
            ComputerNumber = 1,
            OfflineReports = new[] { new { SessionId = session.Id, OfflineSeconds = 300, WasLogout = true, EndTime = DateTime.Now.ToString("o") } }
        });
        await kiosk.ExpectAsync(MessageType.OfflineReportAck);
        await kiosk.ExpectAsync(MessageType.ClientFeatureFlagsUpdate);

        Assert.DoesNotContain(MessageType.OfflineReportAck, kiosk.Received());
        Assert.DoesNotContain(MessageType.SessionStarted, kiosk.Received());
        Assert.NotNull(server.Db.GetSession(session.Id)!.EndTime);
        Assert.Null(server.Db.GetSession(session.Id + 1));
        Assert.Empty(server.Db.GetOpenSessions());
    }
}
