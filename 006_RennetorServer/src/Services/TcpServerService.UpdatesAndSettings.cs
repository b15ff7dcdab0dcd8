/*
 * Handles the TCP server's messages about module updates and server settings. An update file
 * request reads each named file from the update folder for the given app type and sends it back as
 * numbered chunks. A module-updated report is logged as an activity row only when the version
 * really changed. A setting change is refused for license keys; otherwise it is written to the
 * database, a calendar change is broadcast at once, and the full settings list goes to every
 * connected admin. Member session queries return a limited list of sessions for one member.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rennetor.Shared.Constants;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Rennetor.Server.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.IO;
using System.IO.Compression;

namespace Rennetor.Server.Services
{
    /// <summary>
    /// Rennetor TCP Server — handles all employee connections, session persistence,
    /// activity monitoring, and admin commands.
    /// </summary>
    public partial class TcpServerService
    {
        // ─── Update Handler ───────────────────────────────────────────────
        private async Task HandleUpdateFileRequest(ConnectedClient client, NetworkMessage msg)
        {
            var req = JsonConvert.DeserializeObject<dynamic>(msg.Payload ?? "{}");
            string appType = (string)req.AppType;
            // Returns silently when the folder for this app type is missing, so the requester gets
            // neither chunks nor an error.
            string updatePath = ResolveUpdatePath(appType); if (!System.IO.Directory.Exists(updatePath)) return;
            var files = JArray.FromObject(req.Files);
            foreach (var fReq in files)
            {
                string relPath = fReq.ToString();
                try 
                {
                    // A failure while reading or sending skips to the next path through the catch
                    // below, and chunks already sent for that file are not taken back.
                    byte[] bytes = _updateSvc.ReadFileSafe(updatePath, relPath); 
                    int total = UpdateService.TotalChunks(bytes.Length);
                    for (int i = 0; i < total; i++)
                    {
                        // Every chunk repeats the total chunk count and the full file size
                        // alongside its own index.
                        var chunk = new {
                            RelPath = relPath, ChunkIndex = i, TotalChunks = total, TotalSize = bytes.Length, Data = UpdateService.GetChunkData(bytes, i)
                        };
                        await SendTo(client, NetworkMessage.Create(MessageType.UpdateFileChunk, chunk));
                    }
                } catch (Exception) { continue; }
            }
        }

        private void HandleModuleUpdated(ConnectedClient client, NetworkMessage msg)
        {
            try
            {
                var payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload ?? "{}");
                // AppType falls back to the client's own type, then to an empty string. All three
                // values are trimmed, so " 1.2 " and "1.2" count as the same version.
                string appType = ((string?)payload.AppType ?? client.ClientType ?? "").Trim();
                string oldVersion = ((string?)payload.OldVersion ?? "").Trim();
                string newVersion = ((string?)payload.NewVersion ?? "").Trim();

                // If nothing changed (e.g. admin panel restarted without an update),
                // skip — otherwise every restart logs a useless "v(x) ➔ v(x)" row.
                if (oldVersion.Length == 0 || newVersion.Length == 0 || oldVersion == newVersion)
                    return;

                // Matches "admin" and "client" in any case and gives them capitalised labels, so
                // "CLIENT" is logged as "Client". Any other type is logged as received.
                string label = appType.Equals("admin", StringComparison.OrdinalIgnoreCase)
                    ? "Admin"
                    : appType.Equals("client", StringComparison.OrdinalIgnoreCase)
                        ? "Client"
                        : appType;

                LogActivity(
                    client.Employee?.Id,
                    "module_updated",
                    $"{label} updated from v{oldVersion} to v{newVersion}",
                    client.ComputerNumber,
                    null,
                    client.IpAddress,
                    Shared.Models.LogType.System);
            }
            catch { }
        }
        // ─── Settings & Query Extensions ───────────────────────────────────
        private async Task HandleUpdateSetting(ConnectedClient admin, NetworkMessage msg)
        {
            var payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            string key = (string)payload.Key;
            string val = (string)payload.Value;
            // License keys are refused before anything is written. The admin gets an error, and no
            // broadcast follows.
            if (LicenseService.SettingKeys.Contains(key))
            {
                await SendError(admin, "This setting can't be changed from the Admin.");
                return;
            }

            _db.SetSetting(key, val);

            // Handle immediate broadcast for calendar changes
            if (key == "CalendarSystem")
                await BroadcastCalendarAsync(val);

            // Acknowledge the admin
            await SendOk(admin, "Settings saved");
            
            // Notify other admins so their UI stays in sync
            await BroadcastSettingsAsync();
        }

        
        public async Task BroadcastSettingsAsync()
        {
            List<ConnectedClient> admins;
            // Copies the admin list under the lock, so the awaits below run without holding it and
            // admins joining or leaving meanwhile don't disturb the loop.
            lock (_adminLock) admins = new List<ConnectedClient>(_adminClients);
            
            // Builds the settings list once and sends the same payload to every admin, including
            // the one who made the change.
            var all = GetAdminSettings();
            foreach (var a in admins)
                await SendTo(a, NetworkMessage.Create(MessageType.SettingsList, all));
        }

        private async Task HandleGetMemberSessions(ConnectedClient admin, NetworkMessage msg)
        {
            var payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int memberId = (int)payload.MemberId;
            // Limit defaults to 100 when it is absent. MemberId has no default, so the cast above
            // throws when it is missing.
            int limit = payload.Limit != null ? (int)payload.Limit : 100;
            var sessions = _db.GetMemberSessions(memberId, limit);
            await SendTo(admin, NetworkMessage.Create(MessageType.MemberSessionList, sessions));
        }
    }
}
