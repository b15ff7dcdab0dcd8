using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
// ============================================================================
// FILE    : TcpServerService.cs
// PROJECT : Rennetor.Server (CLASS LIBRARY)
// PURPOSE : The heart of the server. Manages TCP connections from admin app
//           and all client PCs. Handles session lifecycle - start, tick,
//           expire, stop. Coordinates memberships, stations, pause logic.
// ============================================================================

using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Collections.Concurrent;
using Rennetor.Shared.Network;
using Rennetor.Shared.Models;
using Rennetor.Server.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        // ── Employee group handlers ───────────────────────────────────────────────

        private async Task HandleAddEmployeeGroup(
            ConnectedClient admin, NetworkMessage msg)
        {
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            string name = (string)(data.Name ?? "");
            if (string.IsNullOrWhiteSpace(name))
            {
                await SendError(admin, "Group name is required.");
                return;
            }
            var group = new EmployeeGroup
            {
                Name = name,
                Permissions = (string)(data.Permissions ?? "")
            };
            // The id returned by the database is stored on the new group object.
            group.Id = _db.AddEmployeeGroup(group);
            await SendEmployeeGroupList(admin);
        }

        private async Task HandleUpdateEmployeeGroup(
            ConnectedClient admin, NetworkMessage msg)
        {
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            var group = new EmployeeGroup
            {
                Id = (int)data.Id,
                Name = (string)(data.Name ?? ""),
                Permissions = (string)(data.Permissions ?? "")
            };
            _db.UpdateEmployeeGroup(group);
            await SendEmployeeGroupList(admin);
            await SendEmployeeList(admin);
            // Force re-login of any currently logged-in employee in this group.
            // Their client caches group permissions at login time, so the update
            // would otherwise be invisible to them for the rest of their session.
            await ForceLogoutGroupMembers(group.Id, admin.Id);
        }

        /// <summary>
        /// Kicks every currently-logged-in employee whose EmployeeGroupId matches
        /// the given group, so they re-login and pull fresh permissions from the
        /// server. Called after an admin updates a group's permissions.
        /// </summary>
        public async Task ForceLogoutGroupMembers(int groupId, string? excludeClientId = null)
        {
            // Targets are copied under the lock and the sends happen outside it, since awaiting
            // inside a lock is not allowed and would hold _adminLock across network I/O.
            List<ConnectedClient> targets;
            lock (_adminLock)
            {
                targets = _adminClients
                    .Where(a => a.Id != excludeClientId && a.Employee?.GroupId == groupId)
                    .ToList();
            }

            foreach (var target in targets)
            {
                // The error message is sent before the socket is closed so the client can show why
                // it was logged out.
                await SendTo(target,
                    NetworkMessage.Create(MessageType.Error,
                        new { Message = "Your permission group was updated by an administrator. Please log in again." }));
                // Removing from both the admin list and _clients before closing means later
                // broadcasts and lookups never reach this connection, even before its read loop
                // notices the close.
                lock (_adminLock) { _adminClients.RemoveAll(x => x.Id == target.Id); }
                _clients.TryRemove(target.Id, out _);
                try { target.TcpClient.Close(); } catch { }
            }
        }

        private async Task HandleDeleteEmployeeGroup(
            ConnectedClient admin, NetworkMessage msg)
        {
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            int id = (int)data.Id;
            _db.DeleteEmployeeGroup(id);
            await SendEmployeeGroupList(admin);
            await SendEmployeeList(admin);
        }

        private async Task HandleAssignEmployeeGroup(
            ConnectedClient admin, NetworkMessage msg)
        {
            // Payload: { EmployeeId, GroupId }  where GroupId may be null to unassign
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            int employeeId = (int)data.EmployeeId;
            // A null GroupId unassigns the employee instead of failing the int cast.
            int? groupId = data.GroupId != null ? (int?)data.GroupId : null;
            _db.AssignEmployeeToGroup(employeeId, groupId);
            await SendEmployeeList(admin);
        }

        // ── User group handlers ───────────────────────────────────────────────────

        private async Task SendUserGroupList(ConnectedClient admin)
        {
            var groups = _db.GetUserGroups();
            await SendTo(admin, NetworkMessage.Create(MessageType.UserGroupList, groups));
        }

        private void OnTimeUpdated(int computerId, int remaining, int elapsed)
        {
            int computerNumber = 0;
            lock (_computersLock)
            {
                var computer = FindById(computerId);
                if (computer != null)
                {
                    computer.TimeRemainingSeconds = remaining;
                    computerNumber = computer.Number;
                }
            }

            SendToPCById(computerId, NetworkMessage.Create(
                MessageType.TimeUpdate,
                new { TimeRemainingSeconds = remaining, ElapsedSeconds = elapsed }));

            // Refresh admin UI every 5 seconds
            if (elapsed % 5 == 0 || remaining % 5 == 0)
            {
                // computerNumber stays 0 when the id is not found, so no admin refresh is sent for
                // unknown computers.
                if (computerNumber > 0) NotifyAdmins(computerNumber);
            }
        }

        private void OnSessionExpired(int computerId)
        {
            EndComputerSession(computerId, "time limit reached");
        }

        // Called by SessionTimer.OnForceEnded (e.g. member-less guest with last minute deleted).
        private void OnSessionForceEnded(int computerId, string reason)
        {
            EndComputerSession(computerId, reason);
        }

        /// <summary>
        /// Single source of truth for ending a computer's session, regardless of cause
        /// (timer reached zero, member admin-logout, manual stop, etc). Clears state,
        /// unlocks the client UI, logs the activity, and notifies admins with a session
        /// summary popup.
        /// </summary>
        private void EndComputerSession(int computerId, string reason)
        {
            int computerNumber = 0;
            int? activeMemberId = null;
            List<Session> unpaid;
            List<ConnectedClient> snapshot;

            // Number and member id are read and the computer cleared under one lock, so a second
            // end for the same PC finds the member already cleared and skips the member updates.
            lock (_computersLock)
            {
                var computer = FindById(computerId);
                if (computer != null)
                {
                    computerNumber = computer.Number;
                    activeMemberId = computer.ActiveMemberId;
                    ClearComputer(computer);
                }
            }

            SendToPCById(computerId, NetworkMessage.Create(MessageType.SessionStopped,
                new { }));

            // Log
            try
            {
                // computerNumber stays 0 when the id is unknown, which skips the log entry and
                // admin refresh but still tells the PC its session expired.
                if (computerNumber > 0)
                {
                    LogActivity(null, "session_expired",
                        ResolveDeviceName(computerNumber) + " - " + reason,
                        computerNumber, null, "", LogType.Session);
                }
            }
            catch { }

            // Refresh admin UIs
            if (computerNumber > 0)
            {
                NotifyAdmins(computerNumber);

                // Notify admins of session end with summary
                _ = NotifyAdminsSessionEnded(computerNumber, null);
            }

            // Member bookkeeping runs only when a member was on the PC; guest sessions leave the
            // logout record and debtor list untouched.
            if (activeMemberId.HasValue)
            {
                _db.UpsertTrackedLogout(activeMemberId.Value, computerNumber);
                _db.ClearDismissedDebtor(activeMemberId.Value);
                _ = BroadcastMemberUpdateAsync(activeMemberId.Value);
                _ = BroadcastDismissedDebtorListAsync();
            }

            // Every ending can create a new unpaid session, so all admins get the full unpaid list
            // again rather than a delta.
            unpaid = _db.GetUnpaidSessions();
            // The admin list is snapshotted so the sends do not run while holding _adminLock.
            lock (_adminLock) { snapshot = new List<ConnectedClient>(_adminClients); }
            foreach (var admin in snapshot)
                SendTo(admin, NetworkMessage.Create(MessageType.UnpaidSessionList, unpaid));

            Log($"Session ended on PC-{computerNumber:D2}: {reason}");
        }

        /// <summary>
        /// If the computer has a deferred update pending, tell the client to restart
        /// so the update can be applied now that the session slot is free.
        /// </summary>
        private void MaybeTriggerDeferredClientUpdate(int computerNumber)
        {
            // TryRemove makes the update fire at most once per deferral even if several sessions
            // end.
            if (_deferredClientUpdates.TryRemove(computerNumber, out _))
            {
                SendToPC(computerNumber, NetworkMessage.Create(MessageType.MessageReceived,
                    new { Command = "__CMD__FORCE_UPDATE" }));
                Log($"PC-{computerNumber:D2}: triggering deferred client update after session end");
            }
        }

        // ============================================================================
        // ARP-based MAC resolution
        // ============================================================================

        private static string GetMacFromArp(string ipAddress)
        {
            if (!IPAddress.TryParse(ipAddress, out _)) return "";
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("arp", "-a " + ipAddress)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (var p = System.Diagnostics.Process.Start(psi)!)
                {
                    string output = p.StandardOutput.ReadToEnd();
                    // Output is read to the end before waiting, so a full pipe cannot block the
                    // arp process; the 3 s wait only bounds the exit.
                    p.WaitForExit(3000);
                    foreach (var line in output.Split('\n'))
                    {
                        if (line.Contains(ipAddress))
                        {
                            var parts = line.Trim().Split(new[] { ' ', '\t' },
                                StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 2)
                                return parts[1].Replace('-', ':').ToUpper();
                        }
                    }
                }
            }
            catch { }
            // An empty string means the address was not parsed, not found, or arp failed.
            return "";
        }

        /// <summary>
        /// Run in the background on connect: caches the station's MAC address, read from the ARP
        /// table by its IP, so Wake-on-LAN can reach it later.
        /// </summary>
        private void DetectAndSyncPcIndex(ConnectedClient client)
        {
            string mac = GetMacFromArp(client.IpAddress);
            if (string.IsNullOrEmpty(mac)) return;
            lock (_computersLock)
            {
                var c = Find(client.ComputerNumber);
                if (c == null || c.MacAddress == mac) return;
                c.MacAddress = mac;
            }
            _db.UpdateComputerMac(client.ComputerId, mac);
            Log($"PC-{client.ComputerNumber:D2} MAC address cached: {mac}");
        }

        /// <summary>Public version for use from MainWindow command handler.</summary>
        public void SendCommandToClient(int computerNumber, string command)
        {
            // The prefix is added here, so callers pass the bare command name.
            SendToPC(computerNumber, NetworkMessage.Create(MessageType.MessageReceived,
                new { Command = "__CMD__" + command }));
        }
    }
}
