/*
 * Once a minute, shuts down client computers that have been free and unused for longer than the
 * AutoShutdownMinutes setting. Start must be called to arm the timer. Each tick re-reads the
 * setting and takes a snapshot of computers from the TCP service. For each computer that passes
 * every filter, it notifies, sends SHUTDOWN and clears the computer's idle timestamp.
 */
using System.Text.Json;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;

namespace Rennetor.Server.Services;

public class AutoShutdownService
{
    private readonly DatabaseService _db;
    private readonly TcpServerService _tcp;
    private System.Threading.Timer? _timer;

    public AutoShutdownService(DatabaseService db, TcpServerService tcp)
    {
        _db = db;
        _tcp = tcp;
    }

    public void Start()
    {
        _timer = new System.Threading.Timer(_ => Check(), null,
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public void Stop() => _timer?.Dispose();

    private void Check()
    {
        try
        {
            // Always read from DB so changes from Admin Settings are reflected immediately
            var dbVal = _db.GetSetting("AutoShutdownMinutes", "0");
            // A missing, non-numeric, zero or negative setting turns the feature off for this
            // tick; for example, "0" returns before any computer is inspected.
            if (!int.TryParse(dbVal, out int minutes) || minutes <= 0) return;
            var timeout = TimeSpan.FromMinutes(minutes);
            var computers = _tcp.GetComputerSnapshot();
            foreach (var comp in computers)
            {
                if (!_db.GetHasClientForDeviceTypeId((int)comp.DeviceType)) continue; // device types without a client are excluded from auto-shutdown
                if (!comp.IsConnected) continue;
                if (comp.Status != ComputerStatus.Free) continue;
                if (comp.ActiveSessionId.HasValue) continue;
                if (comp.IsReserved) continue;
                if (comp.IsAdminMode) continue;
                if (!comp.IdleSince.HasValue) continue;
                var idle = DateTime.Now - comp.IdleSince.Value;
                if (idle >= timeout)
                {
                    _tcp.NotifySafeShutdown(comp.Number);
                    _tcp.SendCommandToClient(comp.Number, "SHUTDOWN");
                    // Clearing IdleSince makes later ticks skip this computer at the HasValue
                    // check until its idle time is set again.
                    _tcp.ClearComputerIdleSince(comp.Number);
                }
            }
        }
        catch { }
    }
}
