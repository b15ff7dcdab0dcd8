/*
 * Handles two admin requests on the server connection: re-authenticating an admin and starting a
 * prepaid session on a station. Re-auth checks the credentials and replies with permission flags
 * whether or not they match. Only when they match does it replace the connection's employee,
 * record the device and reset the fleet-wide view flag, then push the profile, computer list and
 * product requests. Prepaid start finds a free connected station and assigns the session to that
 * station's guest member. If the guest owes money and no bypass was requested, it sends a debt
 * warning instead of starting.
 */
using Rennetor.Server.Data;
using Rennetor.Shared;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;

namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        // ── Admin re-authentication (restart recovery / username switch) ──
        private async Task HandleAdminReAuth(ConnectedClient client, NetworkMessage msg)
        {
            var req  = JsonConvert.DeserializeObject<dynamic>(msg.Payload!);
            string user = (string)req.Username;
            string pass = (string)req.Password;

            var emp = _db.ValidateEmployee(user, pass);
            // Group permissions are resolved before the response is built, so the flags read below
            // come from the employee after this call.
            if (emp != null) ResolveGroupPermissions(emp);
            bool ok = emp != null;
            // The reply goes out on failure too; then every flag falls back to false through the
            // null-conditional reads.
            await SendTo(client, NetworkMessage.Create(MessageType.AdminReAuthResponse,
                new
                {
                    Success = ok,
                    Message = ok ? "" : "Invalid credentials.",
                    // expose to the client UI so it can gate the group-management tab
                    CanManageUserGroups = emp?.CanManageUserGroups ?? false,
                    // Server-window access flag — gates whether the login dialog shows the Server tab.
                    CanAccessServer     = emp?.CanAccessServer     ?? false,
                    IsFullAccess        = emp?.IsFullAccess        ?? false
                }));
            if (!ok)
            {
                Log($"Admin re-auth failed for username '{user}' from {client.IpAddress}");
                return;
            }

            // The old username is captured before the overwrite so the log can tell a switch from
            // a repeat login; a connection with no employee yet shows as '?'.
            string previousUser = client.Employee?.Username ?? "?";
            client.Employee = emp;
            // emp is non-null here because the failure branch already returned.
            if (previousUser != emp!.Username)
                Log($"Admin '{previousUser}' switched to '{emp.Username}' from {client.IpAddress}");
            else
                Log($"Admin '{emp.Username}' re-authenticated from {client.IpAddress}");
            LogActivity(emp.Id, "admin_reauth", $"from {client.IpAddress}", 0, null, client.IpAddress, LogType.Employee);

            // Stamp this device as recently active under this login so the login dialog can
            // offer the right username on the next launch.
            if (!string.IsNullOrEmpty(client.AdminDeviceId))
                _db.UpsertAdminDeviceSeen(client.AdminDeviceId, client.IpAddress, emp.Username);

            // Only a full-access admin gets the fleet-wide view, and only when it was requested.
            client.ViewAllDevices = emp.IsFullAccess && client.RequestedViewAll;

            await SendTo(client, NetworkMessage.Create(MessageType.EmployeeProfile, emp));
            await SendComputerList(client);
            await SendProductRequests(client);
        }

        private async Task HandleStartPrepaid(ConnectedClient admin, NetworkMessage msg)
        {
            var r        = JsonConvert.DeserializeObject<dynamic>(msg.Payload!);
            int number   = (int)r.ComputerNumber;
            int mins     = (int)r.Minutes;
            // PlayerCount is optional and defaults to one player.
            int playerCount = r.PlayerCount != null ? (int)r.PlayerCount : 1;
            // GetFreeConnected yields either a station or an error text; a null station ends the
            // request with that error.
            var (computer, error) = GetFreeConnected(number);
            if (computer == null) { await SendError(admin, error); return; }

            var pricingProfile = _db.GetPricingProfileForDeviceType((int)computer.DeviceType);

            // -- guest member association -----------------------------
            // Walk-ins are attributed to the paired guest member of this station. If that guest
            // still owes money, the start is refused and the admin is told the outstanding amount,
            // unless the request explicitly bypasses the guest debt.
            var guest = _db.GetOrCreateGuestMember(number, computer.Name);
            // The bypass applies only when the field is present and true.
            bool bypassDebt = r.BypassGuestDebt != null && (bool)r.BypassGuestDebt;
            if (!bypassDebt)
            {
                var owing = _db.GetMemberWithOutstanding(guest.Id);
                // A guest with no outstanding record counts as owing 0, so no warning is sent.
                decimal outstanding = owing?.Outstanding ?? 0m;
                if (outstanding > 0m)
                {
                    // A resume id is offered only when the record exists and allows resuming;
                    // otherwise null is sent.
                    int? resumeSessionId = owing == null || !owing.CanResumeSession
                        ? null
                        : owing.LastSessionId;
                    await SendTo(admin, NetworkMessage.Create(MessageType.GuestDebtWarning, new
                    {
                        ComputerNumber  = number,
                        Outstanding     = outstanding,
                        LastSessionId   = resumeSessionId
                    }));
                    // No session is started here, so the admin has to resend with BypassGuestDebt
                    // set to skip this check.
                    return;
                }
            }
            // ----------------------------------------------------------

            string? startedBy;

            Session session = _sessionService.StartPrepaidSession(
                computer.Id, computer.Number, mins, computer.RatePerHour, guest.Id, guest.Username,
                playerCount: playerCount, profile: pricingProfile,
                deviceTypeInt: (int)computer.DeviceType);
            // The starter's name is stored only when it resolves to a non-empty string.
            if ((startedBy = ResolveEmployeeName(admin.Employee?.Id)) is { Length: > 0 })
                _db.SetSessionStartedBy(session.Id, startedBy);
            ApplySession(computer, session);
            await SyncPersonalFilesConfigOnlyAsync(number);

            // The station always sees "Guest" as the username, not the guest member's own
            // username.
            SendToPC(number, NetworkMessage.Create(MessageType.SessionStarted, new
            {
                SessionId        = session.Id,
                Username         = "Guest",
                RemainingSeconds = session.TimeRemainingSeconds,
                PlanName         = "Prepaid",
                RatePerHour      = session.RatePerHour,
                IsPrepaid        = true
            }));
            // The logged hourly rate adds the extra-player cost for each player above MinPlayers.
            // For example, rate 5, MinPlayers 2, 4 players and extra cost 1.5 give 5 + 2×1.5 = 8.
            // With 1 player, Math.Max keeps the extra at 0, giving 5.
            LogActivity(admin.Employee?.Id, "prepaid_start",
                $"{ResolveDeviceName(number)} {mins} min @ {Rennetor.Shared.Helpers.MoneyFormatter.Format(
                    computer.RatePerHour + Math.Max(0, playerCount - computer.MinPlayers) * computer.ExtraPlayerCostPerHour,
                    LoadCurrency())}/hr ({playerCount}p)",
                number, guest.Id, admin.IpAddress, LogType.Session);

            await SendOk(admin, $"Prepaid session started on {ResolveDeviceName(number)} ({mins} min)");
            Log($"Prepaid PC-{number:D2} ({mins}min {playerCount}p)");
            // Admins and the guest member's listeners are updated only after the session has been
            // applied and the station notified.
            await NotifyAdmins(number);
            await BroadcastMemberUpdateAsync(guest.Id);
        }
    }
}
