/*
 * Handles an admin login message by checking credentials, settling any clash with an existing
 * admin session on the same device ID, replying with the result, and then pushing the initial data
 * to the new admin. On success the client goes into _clients before the reply is sent. It joins
 * _adminClients only after all the initial messages have been sent. A second login with a known
 * device ID is refused unless ForceDisconnect is set. With that flag, the older session is
 * notified, removed from both collections and closed.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Rennetor.Server.Data;
using Rennetor.Shared.Network;
using Rennetor.Shared.Models;
using Newtonsoft.Json;
using Serilog;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleAdminConnect(ConnectedClient client, NetworkMessage msg)
    {
        var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        string user = (string)data.Username;
        string pass = (string)data.Password;
        // An absent DeviceId becomes an empty string. An empty ID skips both the conflict check
        // and the device-seen upsert.
        string? deviceId = data.DeviceId != null ? (string)data.DeviceId : "";
        // Missing flags default to false.
        bool forceDisconnect = data.ForceDisconnect != null && (bool)data.ForceDisconnect;
        bool requestViewAll = data.RequestViewAll != null && (bool)data.RequestViewAll;

        var emp = _db.ValidateEmployee(user, pass);
        if (emp != null)
            ResolveGroupPermissions(emp);

        if (emp != null && !string.IsNullOrEmpty(deviceId))
        {
            ConnectedClient? duplicate;
            lock (_adminLock)
                duplicate = _adminClients.FirstOrDefault(a => a.AdminDeviceId == deviceId);

            // Refused without registering the client. Resending with ForceDisconnect true replaces
            // the older session.
            if (duplicate != null && !forceDisconnect)
            {
                await SendTo(client, NetworkMessage.Create(MessageType.AdminConnectResponse,
                    new { Success = false, DeviceConflict = true,
                        Message = "Another session is already connected with this device ID. Continuing will disconnect it." }));
                return;
            }
            else if (duplicate != null)
            {
                // The older session is told the reason before its socket is closed.
                await SendTo(duplicate, NetworkMessage.Create(MessageType.AdminForceDisconnected,
                    new { Message = $"Another login using this device ID connected from {client.IpAddress}." }));
                lock (_adminLock) _adminClients.RemoveAll(a => a.Id == duplicate.Id);
                _clients.TryRemove(duplicate.Id, out _);
                // Exceptions from Close are swallowed so the new login still proceeds.
                try { duplicate.TcpClient.Close(); } catch { }
            }
        }

        if (emp != null)
        {
            client.ClientType = "admin"; client.Employee = emp;
            _clients[client.Id] = client;
        }

        // This reply is sent on success and on failure. When credentials are invalid, every
        // permission flag is false.
        await SendTo(client, NetworkMessage.Create(MessageType.AdminConnectResponse,
            new { Success = emp != null, Message = emp != null ? "" : "Invalid credentials.",
                CanManageUserGroups = emp?.CanManageUserGroups == true, CanAccessServer = emp?.CanAccessServer == true,
                IsFullAccess = emp?.IsFullAccess == true }));

        if (emp == null) { Log($"Admin login failed for username '{user}' from {client.IpAddress}"); return; }

        client.AdminDeviceId = deviceId;
        client.RequestedViewAll = requestViewAll;
        // Both conditions are needed. A user without full access who asks for all devices has
        // RequestedViewAll set but ViewAllDevices false.
        client.ViewAllDevices = emp.IsFullAccess && requestViewAll;
        // This runs even when deviceId is empty.
        client.AllowedComputers = _db.GetAllowedComputers(deviceId);

        if (!string.IsNullOrEmpty(deviceId))
            _db.UpsertAdminDeviceSeen(deviceId, client.IpAddress, emp.Username);

        Log($"Admin '{emp.Username}' connected from {client.IpAddress}");
        LogActivity(emp.Id, "admin_connect", $"from {client.IpAddress}", 0, null, client.IpAddress, LogType.Session);

        await SendTo(client, NetworkMessage.Create(MessageType.EmployeeProfile, emp));
        await SendComputerList(client);
        await SendProductRequests(client);
        await SendTo(client, NetworkMessage.Create(MessageType.TimeSync, new { IsoTime = DateTime.Now.ToString("o"), TimeZoneId = TimeZoneInfo.Local.Id }));

        await SendTo(client, NetworkMessage.Create(MessageType.CurrencyUpdate, LoadCurrency()));
        await SendTo(client, NetworkMessage.Create(MessageType.LanguageUpdate, LoadLanguageAdmin()));
        await SendTo(client, NetworkMessage.Create(MessageType.CalendarUpdate, LoadCalendar()));

        // Because the client is added last, duplicate checks by later logins see it only after its
        // initial data has gone out.
        lock (_adminLock) _adminClients.Add(client);
    }
}
