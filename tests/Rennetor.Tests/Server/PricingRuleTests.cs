using Rennetor.Server.Data;
using Rennetor.Server.Services;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using static Rennetor.Tests.Server.ConnectionJobTests;

namespace Rennetor.Tests.Server;

/// <summary>
/// The rules the session jobs rest on: pricing through SessionService with profiles stored by
/// DatabaseService, and the guest-debt blocks on the Admin's session starts.
/// </summary>
[Collection("Database")]
public class PricingRuleTests
{
    [Fact]
    public void DefaultProfile_BillsBaseAndExtraPlayerRates()
    {
        var db = ServerHarness.FreshDatabase();
        db.EnsureDefaultPricingProfile();
        var sessions = new SessionService(db);
        var pc = Pc(db, 1);
        Assert.Equal(60000m, pc.RatePerHour);

        // 30 min, 3 players: 60 000/h base + 2 extra players at 20 000/h.
        var cost = Run(db, sessions, pc, minutes: 30, players: 3);
        Assert.Equal(30000m + 20000m, cost);
    }

    [Fact]
    public void CustomProfile_StartFeeBillingBlockMinimumExtraPlayersAndRoundingUp()
    {
        var db = ServerHarness.FreshDatabase();
        LinkProfile(db, 0, new PricingProfile
        {
            Name = "Custom", BaseRatePerHour = 6000m, StartFee = 500m, BillingBlockMinutes = 15,
            MinimumTimeCost = 2000m, BaseRateIncludedPlayers = 2, ExtraPlayerRatePerHour = 1200m,
            RoundingUnit = 1000, RoundingDirection = RoundingDirection.Up
        });
        var sessions = new SessionService(db);

        // 16 min → two 15-min blocks: 3000 + 1 extra player 600 + fee 500 = 4100 → up to 5000.
        Assert.Equal(5000m, Run(db, sessions, Pc(db, 1), minutes: 16, players: 3));
        // 5 min → one block 1500, raised to the 2000 minimum, + fee 500 = 2500 → up to 3000.
        Assert.Equal(3000m, Run(db, sessions, Pc(db, 2), minutes: 5, players: 1));
    }

    [Fact]
    public void GracePeriodTimeRuleAndRoundingDown()
    {
        var db = ServerHarness.FreshDatabase();
        LinkProfile(db, 0, new PricingProfile
        {
            Name = "Rules", BaseRatePerHour = 6000m, StartFee = 1250m, GracePeriodSeconds = 300,
            RoundingUnit = 1000, RoundingDirection = RoundingDirection.Down,
            TimeRules = { new PricingTimeRule { Label = "All day", DaysOfWeek = 0x7F, StartMinute = 0, EndMinute = 1440, RatePerHour = 12000m } }
        });
        var sessions = new SessionService(db);

        // Within the grace period only the start fee is due: 1250 → down to 1000.
        Assert.Equal(1000m, Run(db, sessions, Pc(db, 1), minutes: 4, players: 1));
        // 20 min at the rule's 12 000/h (not the 6000 base) + 1250 = 5250 → down to 5000.
        Assert.Equal(5000m, Run(db, sessions, Pc(db, 2), minutes: 20, players: 1));
    }

    [Fact]
    public void CarryInDiscountAndDailyCap_ClampTheMembersSecondSession()
    {
        var db = ServerHarness.FreshDatabase();
        LinkProfile(db, 0, new PricingProfile { Name = "Member", BaseRatePerHour = 6000m, CarryInThreshold = 50000m, CarryInDiscountPct = 50 });
        db.SaveDailyCapRule(new DailyCapRule { Name = "Day", Amount = 4000m });
        int saraId = AddMember(db, "sara", "pw1", 100000m);
        var sessions = new SessionService(db);

        // Balance above the carry-in threshold halves the hour: 3000, under the 4000 cap.
        Assert.Equal(3000m, Run(db, sessions, Pc(db, 1), minutes: 60, players: 1, memberId: saraId));
        // Today's 3000 already counts toward the cap, so the next hour is clamped to 1000.
        Assert.Equal(1000m, Run(db, sessions, Pc(db, 1), minutes: 60, players: 1, memberId: saraId));
        Assert.Equal(96000m, db.GetMemberById(saraId).Balance);
    }

    [Fact]
    public async Task GuestDebt_BlocksEverySingleStartUntilBypassed()
    {
        using var server = new ServerHarness(db => db.EnsureDefaultPricingProfile());
        using var admin = await server.AdminAsync();
        using var kiosk = await ConnectedKioskAsync(server, admin, 1);
        await LeaveGuestDebtAsync(admin, kiosk);

        var starts = new (MessageType type, object payload)[]
        {
            (MessageType.StartPrepaidPaid, new { ComputerNumber = 1, Minutes = 30, PaymentMethodId = 1, PlayerCount = 1, BypassGuestDebt = false }),
            (MessageType.StartPrepaidSession, new { ComputerNumber = 1, Minutes = 30, PlayerCount = 1, BypassGuestDebt = false }),
            (MessageType.StartPostpaidSession, new { ComputerNumber = 1, MemberName = "Guest", MemberId = (int?)null, PlayerCount = 1, BypassGuestDebt = false, Username = (string?)null }),
        };
        foreach (var (type, payload) in starts)
        {
            await admin.SendAsync(type, payload);
            var warning = await admin.ExpectAsync(MessageType.GuestDebtWarning);
            Assert.Equal(1, (int)warning["ComputerNumber"]!);
            Assert.Equal(30000m, (decimal)warning["Outstanding"]!);
        }
        Assert.Empty(server.Db.GetOpenSessions());

        await admin.SendAsync(MessageType.StartPrepaidPaid, new { ComputerNumber = 1, Minutes = 30, PaymentMethodId = 1, PlayerCount = 1, BypassGuestDebt = true });
        await kiosk.ExpectAsync(MessageType.SessionStarted);
        Assert.Single(server.Db.GetOpenSessions());
    }

    [Fact]
    public async Task GuestDebt_BatchStartsHoldTheDebtorAndStartTheRest()
    {
        using var server = new ServerHarness(db => db.EnsureDefaultPricingProfile());
        using var admin = await server.AdminAsync();
        using var kiosk1 = await ConnectedKioskAsync(server, admin, 1);
        using var kiosk2 = await ConnectedKioskAsync(server, admin, 2);
        await LeaveGuestDebtAsync(admin, kiosk1);

        await admin.SendAsync(MessageType.BatchStartPrepaidSession, new { ComputerNumbers = new List<int> { 1, 2 }, Minutes = 30, PlayerCount = 1, PaymentMethodId = (int?)null, BypassGuestDebt = false });
        var held = Assert.Single((await admin.ExpectAsync(MessageType.BatchGuestDebtWarning))["Items"]!);
        Assert.Equal(1, (int)held["ComputerNumber"]!);
        Assert.Equal(30000m, (decimal)held["Outstanding"]!);
        await kiosk2.ExpectAsync(MessageType.SessionStarted);

        await admin.SendAsync(MessageType.BatchStartPostpaidSession, new { ComputerNumbers = new List<int> { 1 }, PlayerCount = 1, BypassGuestDebt = false });
        held = Assert.Single((await admin.ExpectAsync(MessageType.BatchGuestDebtWarning))["Items"]!);
        Assert.Equal(1, (int)held["ComputerNumber"]!);
        Assert.Single(server.Db.GetOpenSessions(), s => s.ComputerNumber == 2);
    }

    /// <summary>A 30-minute prepaid guest session started unpaid and stopped: the PC's guest owes the whole block.</summary>
    private static async Task LeaveGuestDebtAsync(Peer admin, Peer kiosk)
    {
        await admin.SendAsync(MessageType.StartPrepaidSession, new { ComputerNumber = 1, Minutes = 30, PlayerCount = 1, BypassGuestDebt = false });
        await kiosk.ExpectAsync(MessageType.SessionStarted);
        await admin.SendAsync(MessageType.StopSession, new { ComputerNumber = 1 });
        await admin.ExpectAsync(MessageType.SessionEndedNotify);
    }

    private static Computer Pc(DatabaseService db, int number) => db.GetComputers().First(c => c.Number == number);

    /// <summary>A postpaid session on the PC's pricing profile, stopped the given minutes after its start; returns the stored total.</summary>
    private static decimal Run(DatabaseService db, SessionService sessions, Computer pc, int minutes, int players, int? memberId = null)
    {
        var profile = db.GetPricingProfileForDeviceType((int)pc.DeviceType);
        var session = sessions.StartPostpaidSession(pc.Id, pc.Number, pc.RatePerHour, "Guest", memberId, players, profile, (int)pc.DeviceType);
        sessions.StopSession(pc.Id, session.StartTime.AddMinutes(minutes));
        return db.GetSession(session.Id)!.TotalCost;
    }
}
