using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Network;
using Newtonsoft.Json;

namespace Rennetor.Admin.Services;

public partial class AdminService
{
    #region Connection Log
    /// <summary>
    /// Static path under the admin data folder, shared by every instance.
    /// </summary>
    private static readonly string _connLogPath = Path.Combine(AppPaths.Admin,"admin_connect.log");
    #endregion

    private Task RunReceiveLoopAsync()
    {
        // Uses the current _cts token, so a loop started here follows whichever source is current
        // when it is called.
        return ReceiveLoop(_cts.Token);
    }

    /// <summary>
    /// Sends a heartbeat every 30 seconds while signed in. A write that fails on a dead link makes
    /// Send raise Disconnected; the server ignores the heartbeat itself.
    /// </summary>
    private async Task KeepAliveLoopAsync()
    {
        var ct = _cts.Token;
        try
        {
            while (!ct.IsCancellationRequested && IsConnected)
            {
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
                await Send(NetworkMessage.Create(MessageType.ClientHeartbeat, new { }));
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// One-shot check for a "just updated" marker left after a pending admin build
    /// was promoted. If present, reports the previous and now-running version to the server.
    /// </summary>
    private async Task ReportJustUpdatedAsync()
    {
        try
        {
            string marker = Path.Combine(AppContext.BaseDirectory, "_just_updated");
            if (!File.Exists(marker)) return;

            string prev = "";
            // A read failure leaves prev empty, which skips the report, but the marker is still
            // deleted below.
            try { prev = File.ReadAllText(marker).Trim(); } catch { }
            // The marker goes before sending, so the report is tried only once even if the send
            // fails.
            File.Delete(marker);

            string curV = CurrentVersionString();
            // Reports only when a previous version was recorded and differs from the running one.
            if (prev.Length > 0 && prev != curV)
                await Send(NetworkMessage.Create(MessageType.ModuleUpdated,
                    new { AppType = "admin", OldVersion = prev, NewVersion = curV }));
        }
        catch { }
    }
}
