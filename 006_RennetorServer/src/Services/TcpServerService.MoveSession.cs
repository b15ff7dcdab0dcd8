/*
 * Two admin handlers that rebind a running session through _sessionService.MoveSession. Changing
 * the player count passes the same device as both source and target, while a move passes a
 * separate free, connected target. Each handler looks up devices under _computersLock, validates
 * them, and calls MoveSession. On success it records the admin as starter and applies the returned
 * session to the in-memory Computer. It then messages the affected devices, logs the activity,
 * replies to the admin, refreshes admin views and broadcasts a member update when the session has
 * a member.
 */
using System.IO;
using System.Net.Sockets;
using System.Windows;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        private async Task HandleChangePlayerCount(NetworkMessage msg, ConnectedClient admin)
        {
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            int pcId = (int)data.ComputerNumber;
            int newCount = (int)data.NewPlayerCount;

            Computer? pc;
            // Only the lookup runs under _computersLock. Status, IsConnected and the player limits
            // are then read from the returned Computer outside the lock.
            lock (_computersLock) pc = Find(pcId);
            if (pc == null || pc.Status != ComputerStatus.InUse)
            {
                await SendError(admin, "Device has no active session."); return;
            }
            if (!pc.IsConnected)
            {
                await SendError(admin, "Cannot change player count on a disconnected device.");
                return;
            }
            // Devices with min == max players are read-only; the UI already
            // blocks the dialog, but a malformed/legacy client could still send
            // ChangePlayerCount, so enforce it server-side too.
            if (pc.MinPlayers >= pc.MaxPlayers)
            {
                await SendError(admin, "This device doesn't support changing player count.");
                return;
            }

            var session = _sessionService.GetActiveSession(pc.Id)?.Session;
            if (session == null) { await SendError(admin, "Device has no active session."); return; }

            // Clamps the request into the device's range. For example, with MinPlayers 1 and
            // MaxPlayers 4, a request of 6 becomes 4 and a request of 0 becomes 1.
            int clamped = Math.Max(pc.MinPlayers, Math.Min(pc.MaxPlayers, newCount));
            // When the clamped value equals the current count, the admin gets an OK and no session
            // is re-created, logged or pushed.
            if (clamped == session.PlayerCount) { await SendOk(admin, "Player count unchanged."); return; }

            // Refresh from settings so a pricing profile that was changed in
            // Settings since this device's session started takes effect, rather
            // than reusing whatever the device had stale at the time of the change.
            var freshProfile = _db.GetPricingProfileForDeviceType((int)pc.DeviceType);
            // Source and target are both pc.Id, so the session is re-created on the same device
            // with the clamped count. The fresh profile and device type are passed for both the
            // target and the source side.
            var (updatedSession, error) = _sessionService.MoveSession(
                pc.Id, pc.Id, pc.Number, pc.RatePerHour, clamped,
                freshProfile,
                (int)pc.DeviceType,
                freshProfile, (int)pc.DeviceType);
            // On failure MoveSession's error text goes back to the admin, and the in-memory
            // Computer is left as it was.
            if (updatedSession == null) { await SendError(admin, error!); return; }
            _db.SetSessionNotes(session.Id, "player_count_changed");

            // The starter is overwritten only when the admin has a username; otherwise the value
            // MoveSession stored stays.
            var adminName = admin.Employee?.Username ?? "";
            if (!string.IsNullOrEmpty(adminName))
                _db.SetSessionStartedBy(updatedSession.Id, adminName);

            ApplySession(pc, updatedSession);
            // A member counts as a guest only if it is found and flagged IsGuest. Guests, and
            // sessions without a member, get an empty MemberUsername.
            bool isGuest = updatedSession.MemberId.HasValue && _db.GetMemberById(updatedSession.MemberId.Value)?.IsGuest == true;
            // SessionStarted goes out before TimeUpdate, so the device resets before it
            // receives the new time, rate and player count.
            SendToPC(pcId, NetworkMessage.Create(MessageType.SessionStarted, new { }));
            SendToPC(pcId, NetworkMessage.Create(MessageType.TimeUpdate,
                new
                {
                    SessionId = updatedSession.Id,
                    MemberId = updatedSession.MemberId,
                    MemberName = updatedSession.MemberName,
                    MemberUsername = !isGuest && updatedSession.MemberId.HasValue ? ResolveMemberUsername(updatedSession.MemberId.Value) : "",
                    RemainingSeconds = updatedSession.TimeRemainingSeconds,
                    Type = updatedSession.Type.ToString(),
                    HourlyRate = updatedSession.RatePerHour,
                    PlayerCount = updatedSession.PlayerCount,
                    IsGuest = isGuest
                }));

            // The message shows the old count from session and the new clamped count, for example
            // "2p → 4p".
            LogActivity(admin.Employee?.Id, "player_count_changed",
                $"{ResolveDeviceName(pcId)} {session.PlayerCount}p → {clamped}p", pcId, updatedSession.MemberId, admin.IpAddress);
            await SendOk(admin, $"Player count changed to {clamped} on {ResolveDeviceName(pcId)}");
            await NotifyAdmins(pcId);
            if (updatedSession.MemberId.HasValue)
                BroadcastMemberUpdateAsync(updatedSession.MemberId.Value);
        }

        /// <summary>
        /// Moves the running session from SourceNumber to the free, connected TargetNumber;
        /// PlayerCount 0 keeps the session's count.
        /// </summary>
        private async Task HandleMoveSession(ConnectedClient admin, NetworkMessage msg)
        {
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            int sourceNumber = (int)data.SourceNumber;
            int targetNumber = (int)data.TargetNumber;
            // A missing or null PlayerCount becomes 0.
            int playerCount = data.PlayerCount != null ? (int)data.PlayerCount : 0;

            Computer? source;
            // The source is found under the same lock as in HandleChangePlayerCount, and its
            // status is checked after the lock is released.
            lock (_computersLock) source = Find(sourceNumber);
            if (source == null || source.Status != ComputerStatus.InUse)
            {
                await SendError(admin, "Source device has no active session."); return;
            }
            // GetFreeConnected returns either a usable target or the error text to send back.
            var (target, targetErr) = GetFreeConnected(targetNumber);
            if (target == null) { await SendError(admin, targetErr!); return; }

            // Profiles are fetched per device type because source and target may be of different
            // types.
            var targetProfile = _db.GetPricingProfileForDeviceType((int)target.DeviceType);
            var sourceProfile = _db.GetPricingProfileForDeviceType((int)source.DeviceType);
            var (movedSession, error) = _sessionService.MoveSession(
                source.Id, target.Id, target.Number, target.RatePerHour, playerCount,
                targetProfile, (int)target.DeviceType,
                sourceProfile, (int)source.DeviceType);
            if (movedSession == null) { await SendError(admin, error!); return; }

            var adminName = admin.Employee?.Username ?? "";
            if (!string.IsNullOrEmpty(adminName))
                _db.SetSessionStartedBy(movedSession.Id, adminName);

            // The source is cleared before the target takes the session. The source device is then
            // told to stop.
            ClearComputer(sourceNumber);
            ApplySession(target, movedSession);
            SendToPC(sourceNumber, NetworkMessage.Create(MessageType.SessionStopped, new EmptyMessage()));

            bool isGuest = movedSession.MemberId.HasValue && _db.GetMemberById(movedSession.MemberId.Value)?.IsGuest == true;
            // Unlike the player-count path, this SessionStarted carries the full session details
            // itself, using the field names SessionType and RatePerHour.
            SendToPC(targetNumber, NetworkMessage.Create(MessageType.SessionStarted,
                new
                {
                    SessionId = movedSession.Id,
                    MemberId = movedSession.MemberId,
                    MemberName = movedSession.MemberName,
                    MemberUsername = !isGuest && movedSession.MemberId.HasValue ? ResolveMemberUsername(movedSession.MemberId.Value) : "",
                    RemainingSeconds = movedSession.TimeRemainingSeconds,
                    SessionType = movedSession.Type.ToString(),
                    RatePerHour = movedSession.RatePerHour,
                    PlayerCount = movedSession.PlayerCount,
                    IsGuest = isGuest
                }));

            LogActivity(admin.Employee?.Id, "session_moved",
                $"{ResolveDeviceName(sourceNumber)} → {ResolveDeviceName(targetNumber)}", targetNumber, movedSession.MemberId, admin.IpAddress, LogType.Session);
            await SendOk(admin, $"Session moved to {ResolveDeviceName(targetNumber)}");
            // Both devices are pushed to admins so their views show the source as freed and the
            // target as in use.
            await NotifyAdmins(sourceNumber);
            await NotifyAdmins(targetNumber);
            if (movedSession.MemberId.HasValue)
                await BroadcastMemberUpdateAsync(movedSession.MemberId.Value);
        }
    }
}
