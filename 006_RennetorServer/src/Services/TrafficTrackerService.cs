using Rennetor.Server.Data;

namespace Rennetor.Server.Services;

/// <summary>
/// Every five minutes while the server runs, stores how many sessions are running and how many
/// devices are connected (TrafficSnapshots), for the traffic chart and peak-session reports.
/// </summary>
public class TrafficTrackerService
{
    private readonly DatabaseService _db;
    private readonly TcpServerService _tcp;
    private System.Threading.Timer? _timer;

    public TrafficTrackerService(DatabaseService db, TcpServerService tcp)
    {
        _db = db;
        _tcp = tcp;
    }

    public void Start()
    {
        _timer?.Dispose();
        _timer = new System.Threading.Timer(_ => Snapshot(), null,
            TimeSpan.Zero, TimeSpan.FromMinutes(5));
    }

    public void Stop() => _timer?.Dispose();

    private void Snapshot()
    {
        try
        {
            var computers = _tcp.GetComputerSnapshot();
            _db.AddTrafficSnapshot(
                computers.Count(c => c.ActiveSessionId.HasValue),
                computers.Count(c => c.IsConnected));
        }
        catch { }
    }
}
