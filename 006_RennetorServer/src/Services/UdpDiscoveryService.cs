using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Rennetor.Server.Services;

/// <summary>
/// Answers "Rennetor_DISCOVER" on UDP 7001 with "Rennetor_SERVER:&lt;name&gt;:&lt;port&gt;", sent back
/// to the asking address only, so Admin and Client can find the server.
/// </summary>
public class UdpDiscoveryService
{
    private const int DiscoveryPort = 7001;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;

    /// <param name="port">The TCP port the server listens on, given in the reply.</param>
    public void Start(int port)
    {
        Stop();
        _cts = new CancellationTokenSource();
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryPort));
        _ = ListenAsync(_udp, port, _cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _udp?.Dispose();
        _udp = null;
        _cts = null;
    }

    private static async Task ListenAsync(UdpClient udp, int port, CancellationToken ct)
    {
        byte[] reply = Encoding.UTF8.GetBytes($"Rennetor_SERVER:{System.Environment.MachineName}:{port}");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var req = await udp.ReceiveAsync(ct);
                if (Encoding.UTF8.GetString(req.Buffer).Trim() == "Rennetor_DISCOVER")
                    await udp.SendAsync(reply, reply.Length, req.RemoteEndPoint);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { } // e.g. a reset from an earlier reply; keep listening
        }
    }
}
