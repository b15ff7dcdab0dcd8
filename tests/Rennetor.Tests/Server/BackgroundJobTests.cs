using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Rennetor.Server.Data;
using Rennetor.Server.Services;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using static Rennetor.Tests.Server.PcControlJobTests;

namespace Rennetor.Tests.Server;

/// <summary>The server's background jobs, remote-support relays and module update.</summary>
[Collection("Database")]
public class BackgroundJobTests
{
    [Fact]
    public void OfferSchedule_RenewsAndGrantsBirthdayOffer_OncePerSlot()
    {
        using var server = new ServerHarness();
        var db = server.Db;
        int groupId = db.AddUserGroup(new UserGroup { Name = "Unlimited offers", MaxActiveOffers = -1 });
        int weekly = db.AddOfferPackage(new OfferPackage { Name = "Weekly", Type = OfferType.Discount, PercentValue = 10, Price = 30, RecurringInterval = RecurringInterval.Weekly });
        int birthday = db.AddOfferPackage(new OfferPackage { Name = "Birthday", Type = OfferType.Discount, PercentValue = 20, IsBirthdayOffer = true });
        int renewer = db.AddMember(new Member { Username = "renewer", UserGroupId = groupId }, "pw");
        // SQLite's 'now' (UTC) picks the birthday members.
        int celebrant = db.AddMember(new Member { Username = "celebrant", UserGroupId = groupId, BirthDate = $"2000-{DateTime.UtcNow:MM-dd}" }, "pw");
        int first = db.AssignOfferToMember(renewer, weekly, 1);
        using (var conn = new SqliteConnection($"Data Source={db.DbPath};Pooling=False"))
        {
            conn.Open();
            using var due = conn.CreateCommand();
            due.CommandText = "UPDATE MemberOffers SET NextRenewalAt=@past WHERE Id=@id";
            due.Parameters.AddWithValue("@past", DateTime.Now.AddDays(-1).ToString("o"));
            due.Parameters.AddWithValue("@id", first);
            due.ExecuteNonQuery();
        }

        // The slots follow the local clock (09:00 and 21:00): the run happens at local noon.
        AtLocalNoon(() =>
        {
            RunTimerWork(server.Tcp, "RunOfferSchedule");
            RunTimerWork(server.Tcp, "RunOfferSchedule");
            Assert.Equal($"{DateTime.Now:yyyy-MM-dd}-09", db.GetSetting("OfferScheduleLastSlot", ""));
        });

        var renewed = db.GetMemberOffers(renewer);
        Assert.Equal(2, renewed.Count);
        Assert.Single(renewed, o => o.NextRenewalAt != null);
        // The first period was paid; nobody has paid for the renewed one yet.
        Assert.Single(renewed, o => o.IsPaid);
        Assert.Single(db.GetMemberOffers(celebrant), o => o.OfferPackageId == birthday);
        var actions = db.GetLogs().Select(l => l.Action).ToList();
        Assert.Single(actions, a => a == "offer_renewed");
        Assert.Single(actions, a => a == "birthday_offer");
    }

    [Fact]
    public async Task AutoShutdown_IdlePcPastTheLimitIsShutDown_AdminModeIsSkipped()
    {
        using var server = new ServerHarness(db => db.SetSetting("AutoShutdownMinutes", "1"));
        using var admin = await server.AdminAsync();
        using var idle = await server.KioskAsync(1);
        using var serviced = await server.KioskAsync(2);
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == 1 && (bool)c["IsConnected"]!);
        await serviced.SendAsync(MessageType.ClientAdminMode, new { IsAdminMode = true });
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == 2 && (bool)c["IsAdminMode"]!);
        // Both have been idle for five minutes.
        var pcs = server.Tcp.GetComputerSnapshot().Where(c => c.Number is 1 or 2).ToList();
        pcs.ForEach(c => c.IdleSince = DateTime.Now.AddMinutes(-5));

        RunTimerWork(new AutoShutdownService(server.Db, server.Tcp), "Check");

        await idle.ExpectAsync(MessageType.MessageReceived, m => (string?)m["Command"] == "__CMD__SHUTDOWN");
        await admin.ExpectAsync(MessageType.SafeShutdown, m => (int)m["ComputerNumber"]! == 1);
        Assert.Null(pcs.Single(c => c.Number == 1).IdleSince);
        Assert.NotNull(pcs.Single(c => c.Number == 2).IdleSince);
    }

    [Fact]
    public void ScheduledBackup_DueBackupIsWritten_RetentionApplied()
    {
        var db = ServerHarness.FreshDatabase();
        db.SetSetting("BackupRetentionDays", "60");
        var dir = Directory.CreateDirectory(Path.Combine(AppPaths.Server, "Data", "Backups")).FullName;
        foreach (var f in Directory.GetFiles(dir, "Rennetor_*.db")) File.Delete(f);
        for (int i = 0; i < 12; i++)
        {
            var old = Path.Combine(dir, $"Rennetor_20000101_0000{i:D2}.db");
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-100).AddMinutes(i));
        }

        var backups = new BackupService(db);
        Assert.True(backups.IsDue());
        backups.Start();
        backups.Stop();

        // The new backup and the nine newest old ones are kept.
        var kept = backups.ListBackups();
        Assert.Equal(10, kept.Count);
        Assert.DoesNotContain("Rennetor_20000101_000000.db", kept.Select(b => b.FileName));
        Assert.False(backups.IsDue());
        using var copy = new SqliteConnection($"Data Source={Path.Combine(dir, kept[0].FileName)};Pooling=False");
        copy.Open();
        using var cmd = copy.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Employees WHERE Username='admin'";
        Assert.Equal(1L, (long)cmd.ExecuteScalar()!);
    }

    [Fact]
    public void BackupIntervalInMinutes_IsDueAfterThatManyMinutes()
    {
        var db = ServerHarness.FreshDatabase();
        db.SetSetting("BackupIntervalValue", "30");
        db.SetSetting("BackupIntervalUnit", "Minutes");
        var backups = new BackupService(db);
        db.SetSetting("LastBackupAt", DateTime.Now.AddMinutes(-29).ToString("o"));
        Assert.False(backups.IsDue());
        db.SetSetting("LastBackupAt", DateTime.Now.AddMinutes(-30).ToString("o"));
        Assert.True(backups.IsDue());
    }

    [Fact]
    public async Task TrafficTracker_WritesSnapshot_ReadBackAsPeak()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        using var kiosk = await server.KioskAsync(1);
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (bool)c["IsConnected"]!);
        await admin.SendAsync(MessageType.StartPrepaidSession, new { ComputerNumber = 1, Minutes = 30, PlayerCount = 1, BypassGuestDebt = false });
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Status"]! == (int)ComputerStatus.InUse);

        var tracker = new TrafficTrackerService(server.Db, server.Tcp);
        tracker.Start();
        try { await Until(() => server.Db.GetTrafficSnapshots(1).Count > 0); }
        finally { tracker.Stop(); }

        var snapshot = Assert.Single(server.Db.GetTrafficSnapshots(1));
        Assert.Equal(1, snapshot.ActiveSessions);
        Assert.Equal(server.Tcp.GetComputerSnapshot().Count(c => c.IsConnected), snapshot.ConnectedClients);
        Assert.Equal(1, server.Db.GetPeakActiveSessions(DateTime.Now.AddHours(-1), DateTime.Now.AddMinutes(1)));
    }

    [Fact]
    public async Task DiscoveryResponder_AnswersUnicastDiscover()
    {
        var discovery = new UdpDiscoveryService();
        discovery.Start(7123);
        try
        {
            using var asker = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var ask = Encoding.UTF8.GetBytes("Rennetor_DISCOVER");
            await asker.SendAsync(ask, ask.Length, new IPEndPoint(IPAddress.Loopback, 7001));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var reply = await asker.ReceiveAsync(timeout.Token);
            Assert.Equal($"Rennetor_SERVER:{Environment.MachineName}:7123", Encoding.UTF8.GetString(reply.Buffer));
        }
        finally { discovery.Stop(); }
    }

    [Fact]
    public async Task ClientUpdateDeferredDuringSession_IsTriggeredWhenItEnds()
    {
        var deploy = DeployFolder(("Rennetor.Client.exe", new byte[] { 1, 2, 3 }));
        try
        {
            using var server = new ServerHarness(db => db.SetSetting("ClientUpdatePath", deploy));
            var (admin, k) = await ConnectedKiosksAsync(server, 1);
            // As the kiosk's view model joins it: a forced update is a fresh check.
            k[0].ForceUpdateRequested += () => _ = k[0].CheckForUpdateAsync();
            await StartPrepaidAsync(server, admin, 1, 30);

            var deferred = Next<string>(h => server.Tcp.LogMessage += h, m => m.Contains("client update deferred"));
            await k[0].CheckForUpdateAsync();
            await deferred;

            var staged = Next<bool>(h => k[0].UpdateStaged += () => h(true));
            await admin.SendAsync(MessageType.StopSession, new { ComputerNumber = 1 });
            await staged;
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(AppPaths.StagingFor("Client"), "Rennetor.Client.exe")));
        }
        finally { Directory.Delete(deploy, true); }
    }

    [Fact]
    public async Task AdminUpdate_ManifestThenChunksThatReassemble()
    {
        var big = RandomNumberGenerator.GetBytes(2 * 393_216 + 5);
        var deploy = DeployFolder(("Rennetor.Admin.exe", new byte[] { 7 }), ("lib/big.bin", big));
        try
        {
            using var server = new ServerHarness(db => db.SetSetting("AdminUpdatePath", deploy));
            using var admin = await server.AdminAsync();

            await admin.SendAsync(MessageType.UpdateCheckRequest, new { AppType = "admin" });
            var files = (await admin.ExpectAsync(MessageType.UpdateManifest))["Files"]!;
            Assert.Equal(new[] { "Rennetor.Admin.exe", "lib/big.bin" }, files.Select(f => (string)f["RelPath"]!));
            Assert.Equal(Convert.ToHexString(SHA256.HashData(big)).ToLowerInvariant(), (string?)files[1]!["Checksum"]);
            var cache = File.ReadAllText(Path.Combine(AppPaths.Server, "Data", "update_checksums.json"));
            Assert.Contains("big.bin", cache);

            await admin.SendAsync(MessageType.UpdateFileRequest, new { AppType = "admin", Files = new[] { "lib/big.bin" } });
            var received = new MemoryStream();
            for (int i = 0; i < 3; i++)
            {
                var chunk = await admin.ExpectAsync(MessageType.UpdateFileChunk);
                Assert.Equal(i, (int)chunk["ChunkIndex"]!);
                Assert.Equal(3, (int)chunk["TotalChunks"]!);
                received.Write(Convert.FromBase64String((string)chunk["Data"]!));
            }
            Assert.Equal(big, received.ToArray());
        }
        finally { Directory.Delete(deploy, true); }
    }

    [Fact]
    public async Task RemoteSupport_RelaysPassBetweenTheAdminAndThePc()
    {
        using var server = new ServerHarness();
        var (admin, k) = await ConnectedKiosksAsync(server, 1);
        var pc = k[0];

        // Screen share (payloads as AdminService.Commands sends them): the relayed input asks for the
        // clipboard, which the PC answers (empty here, where the capture and the clipboard can't run).
        await admin.SendAsync(MessageType.RequestScreenShare, new { ComputerNumber = 1, Relay = true });
        await admin.SendAsync(MessageType.RemoteInput, new { ComputerNumber = 1, Data = Convert.ToBase64String(new byte[] { 7 }) });
        Assert.Equal("", (string?)(await admin.ExpectAsync(MessageType.RemoteClipboardResult))["Text"]);
        await admin.SendAsync(MessageType.StopScreenShare, new { ComputerNumber = 1 });

        // Voice both ways.
        var call = Next<bool>(h => pc.VoiceChatRequested += h);
        await admin.SendAsync(MessageType.RequestVoiceChat, new { ComputerNumber = 1, Relay = true });
        Assert.True(await call);
        await pc.SendVoiceFrameToAdminAsync("UENN");
        Assert.Equal("UENN", (string?)(await admin.ExpectAsync(MessageType.VoiceFrameToAdmin))["Data"]);
        var heard = Next<byte[]>(h => pc.VoiceFrameReceived += h);
        await admin.SendAsync(MessageType.VoiceFrameToClient, new { ComputerNumber = 1, Data = "QURN" });
        Assert.Equal("ADM"u8.ToArray(), await heard);

        // File transfer, direct mode (the relay is FileTransferTests'): the admin is handed the PC's
        // port and the session token, which the PC's listener accepts.
        await admin.SendAsync(MessageType.RequestFileTransferSession, new { ComputerNumber = 1, Relay = false });
        var port = await admin.ExpectAsync(MessageType.FileTransferPort);
        Assert.Equal("127.0.0.1", (string?)port["ClientIp"]);
        using var link = new TcpClient();
        await link.ConnectAsync(IPAddress.Loopback, (int)port["Port"]!);
        await link.GetStream().WriteAsync(Encoding.ASCII.GetBytes((string)port["SessionToken"]! + "\n"));
        var ok = new byte[3];
        await link.GetStream().ReadExactlyAsync(ok).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("OK\n", Encoding.ASCII.GetString(ok));
    }

    [Fact]
    public async Task RemoteSupport_StopsWhenEitherSideLeaves()
    {
        using var server = new ServerHarness();
        using var staying = await server.AdminAsync();
        using var pc1 = await server.KioskAsync(1);
        var pc2 = await server.KioskAsync(2);
        await staying.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == 1 && (bool)c["IsConnected"]!);
        await staying.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == 2 && (bool)c["IsConnected"]!);

        // The admin leaves: the PC is told to stop all three.
        var leaving = await server.AdminAsync();
        await leaving.SendAsync(MessageType.RequestScreenShare, new { ComputerNumber = 1, Relay = true });
        await leaving.SendAsync(MessageType.RequestVoiceChat, new { ComputerNumber = 1, Relay = true });
        await leaving.SendAsync(MessageType.RequestFileTransferSession, new { ComputerNumber = 1, Relay = true });
        await pc1.ExpectAsync(MessageType.RequestFileTransferSession);
        leaving.Dispose();
        await pc1.ExpectAsync(MessageType.StopScreenShare);
        await pc1.ExpectAsync(MessageType.StopVoiceChat);
        await pc1.ExpectAsync(MessageType.StopFileTransferSession);

        // The PC leaves: the admin in the call is told.
        await staying.SendAsync(MessageType.RequestVoiceChat, new { ComputerNumber = 2, Relay = true });
        await pc2.ExpectAsync(MessageType.RequestVoiceChat);
        pc2.Dispose();
        await staying.ExpectAsync(MessageType.StopVoiceChat);
    }

    /// <summary>Runs a timer's work now instead of waiting for its first tick.</summary>
    private static void RunTimerWork(object service, string method, params object[] args) =>
        service.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(service, args);

    /// <summary>Runs the action with the local clock moved to a zone where it is about noon.</summary>
    private static void AtLocalNoon(Action action)
    {
        int offset = 12 - DateTime.UtcNow.Hour;
        var saved = Environment.GetEnvironmentVariable("TZ");
        // Etc/GMT zones count the other way round: Etc/GMT-5 is UTC+5.
        Environment.SetEnvironmentVariable("TZ", offset == 0 ? "Etc/GMT" : $"Etc/GMT{(offset > 0 ? "-" : "+")}{Math.Abs(offset)}");
        TimeZoneInfo.ClearCachedData();
        try { action(); }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", saved);
            TimeZoneInfo.ClearCachedData();
        }
    }

    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new Xunit.Sdk.XunitException("condition not met within 5 s");
            await Task.Delay(50);
        }
    }

    private static string DeployFolder(params (string RelPath, byte[] Bytes)[] files)
    {
        var dir = Directory.CreateTempSubdirectory("rennetor-deploy-").FullName;
        foreach (var (rel, bytes) in files)
        {
            var path = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, bytes);
        }
        return dir;
    }
}
