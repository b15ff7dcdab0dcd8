using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Tests.Server;

[Collection("Database")]
public class ServerJobTests
{
    [Fact]
    public async Task SeededAdminSignsIn_WrongPasswordIsRefused()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();

        using var intruder = await server.ConnectAsync();
        await intruder.SendAsync(MessageType.AdminConnect, new { Username = "admin", Password = "wrong", DeviceId = "", ForceDisconnect = false, RequestViewAll = false });
        var reply = await intruder.ExpectAsync(MessageType.AdminConnectResponse);
        Assert.False((bool)reply["Success"]!);
    }

    [Fact]
    public async Task TimedPrepaidStartsAndStops()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        using var kiosk = await server.KioskAsync(1);
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (bool)c["IsConnected"]!);

        await admin.SendAsync(MessageType.StartPrepaidSession, new { ComputerNumber = 1, Minutes = 30, PlayerCount = 1, BypassGuestDebt = false });
        await kiosk.ExpectAsync(MessageType.SessionStarted);
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Status"]! == (int)ComputerStatus.InUse);
        var open = Assert.Single(server.Db.GetOpenSessions());
        Assert.Equal(SessionType.Prepaid, open.Type);

        await admin.SendAsync(MessageType.StopSession, new { ComputerNumber = 1 });
        var ended = await admin.ExpectAsync(MessageType.SessionEndedNotify);
        Assert.Equal(open.Id, (int)ended["SessionId"]!);
        Assert.Empty(server.Db.GetOpenSessions());
        Assert.NotNull(server.Db.GetSession(open.Id)!.EndTime);
    }
}
