using Newtonsoft.Json.Linq;
using Rennetor.Admin.Services;
using Rennetor.Client.Services;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Tests.Server;

/// <summary>
/// The remote file manager: the Admin's RemoteFileTransferSide against the kiosk's
/// ClientService and FileTransferAgent, relayed through the real server.
/// </summary>
[Collection("Database")]
public class FileTransferTests
{
    [Fact]
    public async Task FileManager_FolderRenameListDeleteAndAFileBothWays_ThroughTheRelay()
    {
        using var server = new ServerHarness();
        using var admin = await server.AdminAsync();
        var kiosk = new ClientService { ComputerNumber = 1 };
        Assert.True(await kiosk.ConnectAsync("127.0.0.1", server.Port, null, null, null));
        await admin.ExpectAsync(MessageType.ComputerStatusChanged, c => (int)c["Number"]! == 1 && (bool)c["IsConnected"]!);

        // The relay session, as FileTransferWindow asks for it when the direct link is not had.
        await admin.SendAsync(MessageType.RequestFileTransferSession, new { ComputerNumber = 1, Relay = true });
        await admin.ExpectAsync(MessageType.FileTransferSessionReady, m => (int)m["ComputerNumber"]! == 1);

        // Requests go out as AdminService.SendFileTransferRequestAsync sends them; the relayed
        // replies come back in the envelope AdminService.MessageHandling builds from them.
        using var remote = new RemoteFileTransferSide(env => admin.SendAsync(MessageType.FileTransferRequest,
            new { ComputerNumber = 1, RequestId = env.RequestId, Op = env.Op, Payload = env.Payload }));
        using var stop = new CancellationTokenSource();
        _ = PumpRepliesAsync(admin, remote, stop.Token);

        var root = Directory.CreateTempSubdirectory("rennetor-ft").FullName;
        try
        {
            var pcDir = Directory.CreateDirectory(Path.Combine(root, "pc")).FullName;
            var original = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "admin")).FullName, "game.sav");
            var bytes = new byte[FileTransferConstants.ChunkSize * 2 + 123];
            Random.Shared.NextBytes(bytes);
            File.WriteAllBytes(original, bytes);

            Assert.True(await remote.CreateFolderAsync(pcDir, "box"));
            var box = Path.Combine(pcDir, "box");
            var sent = await remote.SendBatchAsync(LocalFileTransferSide.EnumerateRecursive(new[] { original }).ToList(),
                box, _ => { }, CancellationToken.None);
            Assert.Equal((1, 1, 0), (sent.TotalFiles, sent.Succeeded, sent.Failed));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(box, "game.sav")));

            Assert.True(await remote.RenameAsync(Path.Combine(box, "game.sav"), "renamed.sav"));
            var entry = Assert.Single((await remote.ListDirAsync(box)).Entries);
            Assert.Equal(("renamed.sav", false, (long)bytes.Length), (entry.Name, entry.IsDirectory, entry.Size));

            // A folder comes back under its own name.
            var back = Directory.CreateDirectory(Path.Combine(root, "back")).FullName;
            var received = await remote.ReceiveAsync(new List<string> { box }, true, back, _ => { }, CancellationToken.None);
            Assert.Equal((1, 1, 0), (received.TotalFiles, received.Succeeded, received.Failed));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(back, "box", "renamed.sav")));

            Assert.True(await remote.DeleteAsync(new[] { box }));
            Assert.Empty((await remote.ListDirAsync(pcDir)).Entries);
        }
        finally
        {
            stop.Cancel();
            kiosk.Disconnect();
            Directory.Delete(root, true);
        }
    }

    /// <summary>Hands every relayed FileTransferResponse to the side, as AdminService's event does.</summary>
    private static async Task PumpRepliesAsync(Peer admin, RemoteFileTransferSide remote, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            JToken reply;
            // ExpectAsync gives up after five quiet seconds; the pump just asks again.
            try { reply = await admin.ExpectAsync(MessageType.FileTransferResponse); }
            catch (Xunit.Sdk.XunitException) { continue; }
            remote.HandleDirectResponse(new FileTransferEnvelope
            {
                RequestId = (string)reply["RequestId"]!, Op = (string)reply["Op"]!, Payload = (string)reply["Payload"]!
            });
        }
    }
}
