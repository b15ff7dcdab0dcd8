using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Rennetor.Server.Data;
using Rennetor.Server.Services;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Network;

namespace Rennetor.Tests.Server;

/// <summary>Tests that open the server's database file run one at a time.</summary>
[CollectionDefinition("Database", DisableParallelization = true)]
public class DatabaseCollection { }

/// <summary>The server as the program joins it: a fresh database, the session service and the TCP service on a free loopback port.</summary>
public sealed class ServerHarness : IDisposable
{
    public DatabaseService Db { get; }
    public SessionService Sessions { get; }
    public TcpServerService Tcp { get; }
    public int Port { get; }

    public ServerHarness(Action<DatabaseService>? seed = null)
    {
        Db = FreshDatabase();
        seed?.Invoke(Db);
        Sessions = new SessionService(Db);
        Tcp = new TcpServerService(Db, Sessions);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Tcp.Start(Port);
    }

    /// <summary>Runs the caller in the named culture, as a cafe's own machine is set, until disposed.</summary>
    public static IDisposable InCulture(string name)
    {
        var previous = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(name);
        return new CultureScope(previous);
    }

    private sealed class CultureScope(System.Globalization.CultureInfo previous) : IDisposable
    {
        public void Dispose() => System.Globalization.CultureInfo.CurrentCulture = previous;
    }

    /// <summary>DatabaseService always opens AppPaths.Server/Data/DB/Rennetor.db, so each test starts by removing it.</summary>
    public static DatabaseService FreshDatabase()
    {
        var dir = Directory.CreateDirectory(Path.Combine(AppPaths.Server, "Data", "DB")).FullName;
        foreach (var suffix in new[] { "", "-wal", "-shm" })
            File.Delete(Path.Combine(dir, "Rennetor.db" + suffix));
        return new DatabaseService();
    }

    /// <summary>A TLS peer that checks the server's certificate as the Admin does.</summary>
    public async Task<Peer> ConnectAsync()
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, Port);
        var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, errors) => errors == SslPolicyErrors.None);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = "rennetor-server",
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateChainPolicy = new X509ChainPolicy
            {
                RevocationMode = X509RevocationMode.NoCheck,
                VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority,
                DisableCertificateDownloads = true
            }
        });
        return new Peer(tcp, ssl);
    }

    /// <summary>An admin signed in with the seeded admin/admin account, its sign-in pushes read.</summary>
    public async Task<Peer> AdminAsync()
    {
        var admin = await ConnectAsync();
        await admin.SendAsync(MessageType.AdminConnect, new { Username = "admin", Password = "admin", DeviceId = "", ForceDisconnect = false, RequestViewAll = true });
        Assert.True((bool)(await admin.ExpectAsync(MessageType.AdminConnectResponse))["Success"]!);
        await admin.ExpectAsync(MessageType.ComputerList);
        return admin;
    }

    /// <summary>A kiosk connected for a PC, as the Client's hello sends it.</summary>
    public async Task<Peer> KioskAsync(int number)
    {
        var kiosk = await ConnectAsync();
        await kiosk.SendAsync(MessageType.ClientConnect, new { ComputerNumber = number });
        return kiosk;
    }

    /// <summary>Stops the service and the session timers, so nothing of this test writes to the next test's database.</summary>
    public void Dispose()
    {
        Tcp.Stop();
        foreach (var active in Sessions.GetAllActiveSessions())
            active.Value.Timer?.Dispose();
    }
}

/// <summary>One side of a connection: sends with NetworkHelper and keeps every message the server sends.</summary>
public sealed class Peer : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly SslStream _ssl;
    private readonly List<NetworkMessage> _received = new();
    private readonly SemaphoreSlim _arrived = new(0);

    public Peer(TcpClient tcp, SslStream ssl)
    {
        _tcp = tcp;
        _ssl = ssl;
        _ = Task.Run(async () =>
        {
            try
            {
                while (await NetworkHelper.ReceiveMessageAsync(_ssl) is { } msg)
                {
                    lock (_received) _received.Add(msg);
                    _arrived.Release();
                }
            }
            catch { }
        });
    }

    public Task SendAsync(MessageType type, object payload) =>
        NetworkHelper.SendMessageAsync(_ssl, NetworkMessage.Create(type, payload));

    /// <summary>Takes the first message of this type not yet taken (and matching the filter), waiting up to five seconds.</summary>
    public async Task<JToken> ExpectAsync(MessageType type, Func<JToken, bool>? match = null)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            lock (_received)
            {
                foreach (var msg in _received)
                {
                    var payload = JToken.Parse(string.IsNullOrEmpty(msg.Payload) ? "null" : msg.Payload);
                    if (msg.Type == type && (match == null || match(payload)))
                    {
                        _received.Remove(msg);
                        return payload;
                    }
                }
            }
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero || !await _arrived.WaitAsync(left))
                throw new Xunit.Sdk.XunitException($"no {type} arrived; got: {string.Join(", ", Received())}");
        }
    }

    public List<MessageType> Received()
    {
        lock (_received) return _received.Select(m => m.Type).ToList();
    }

    public void Dispose() => _tcp.Close();
}
