/*
 * Handles an admin's request to start a postpaid session on a numbered computer. It reads the
 * payload, then resolves a member from a username while enforcing the member group's limit on
 * simultaneous sessions. It then either claims a free connected device or, when the admin forces
 * it for a named member, sends Wake-on-LAN and records a pending login. Requests without a member
 * are turned into the device's guest member, and that member's outstanding debt can block the
 * start. Once the session service opens the session, the handler records who started it, syncs
 * personal files, informs the PC, logs the activity, replies to the admin and broadcasts updates.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using Rennetor.Server.Data;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;

namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        // ══════════════════════════════════════════════════════════
        // P O S T P A I D
        // ══════════════════════════════════════════════════════════
        private async Task HandleStartPostpaid(
            ConnectedClient admin, NetworkMessage msg)
        {
            // Only ComputerNumber is required. Missing optional fields default to the name
            // "Guest", no member id, no forcing and one player.
            var d = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int number = (int)d.ComputerNumber;
            string mName = (d.MemberName != null)
                            ? (string)d.MemberName : "Guest";
            int? mId = (d.MemberId   != null) ? (int?)d.MemberId : null;
            string username = (d.Username  != null)
                              ? (string)d.Username  : null;
            bool adminForce = d.AdminForce != null &&
                              (bool)d.AdminForce == true;
            int playerCount = (d.PlayerCount != null)
                              ? (int)d.PlayerCount : 1;

            // An explicit MemberId skips this block, so neither the existence check nor the
            // session limit is applied to it.
            if (!mId.HasValue && !string.IsNullOrWhiteSpace(username))
            {
                var member = _db.GetMemberByUsername(username);
                if (member == null)
                {
                    await SendError(admin, $"Member '{username}' not found.");
                    return;
                }

                // The limit comes from the member's user group, and a missing group yields 1. Any
                // value of 0 or less skips the check and means unlimited. For example, a limit of
                // 2 with 2 active sessions rejects the request.
                int maxSessions = _db.GetUserGroups()
                    .FirstOrDefault(g => g.Id == member.UserGroupId)
                    ?.MaxSimultaneousSessions ?? 1;
                if (maxSessions > 0 &&
                    _sessionService.GetActiveSessionCountByMemberId(member.Id) >= maxSessions)
                {
                    await SendError(admin,
                        $"'{username}' has reached the maximum " +
                        $"simultaneous logins ({maxSessions}) " +
                        $"allowed for their account.");
                    return;
                }

                mId = member.Id;
                // An empty FullName falls back to the Username.
                mName = member.FullName.Length > 0
                        ? member.FullName : member.Username;
            }

            // Returns either a usable computer or an error message explaining why none is
            // available.
            var (computer, errMsg) = GetFreeConnected(number);
            // Forcing applies only to a named member, so a request still named "Guest" never wakes
            // a device.
            if (computer == null && adminForce &&
                !string.IsNullOrEmpty(mName) && mName != "Guest")
            {
                Computer? cp;
                lock (_computersLock) { cp = Find(number); }
                if (cp != null && !string.IsNullOrEmpty(cp.MacAddress))
                {
                    SendWakeOnLan(cp.MacAddress);
                    // Keyed by device number and holding only the display name, this replaces any
                    // earlier pending entry for the same device.
                    _pendingWolSessions[number] =
                        new PendingWolInfo(mName);
                    lock (_computersLock)
                    {
                        // InUse status is set under the lock so other handlers do not see the
                        // device as free while it boots.
                        cp.Status          = ComputerStatus.InUse;
                        cp.ActiveMemberName = mName + " (WoL)";
                    }
                    await NotifyAdmins(number);
                    await SendOk(admin,
                        $"Wake-on-LAN sent to {ResolveDeviceName(number)}. " +
                        $"'{mName}' will be logged in automatically " +
                        $"when device connects.");
                    return;
                }
                // Reached when the device is unknown or has no MAC address to wake.
                await SendError(admin, errMsg ?? "Device not available.");
                return;
            }
            if (computer == null) { await SendError(admin, errMsg); return; }

            bool isGuestPo = false;
            if (!mId.HasValue)
            {
                // Lets the admin start a guest session despite outstanding debt.
                bool bypass = d.BypassGuestDebt != null &&
                              (bool)d.BypassGuestDebt == true;
                // Guest members are tied to the device number and name.
                var guestMem = _db.GetOrCreateGuestMember(
                                 number, computer.Name);
                if (!bypass)
                {
                    var guestM = _db.GetMemberWithOutstanding(guestMem.Id);
                    decimal gout = guestM?.Outstanding ?? 0m;
                    // Any positive balance stops the start and asks the admin to decide.
                    // LastSessionId is included only when that session can be resumed.
                    if (gout > 0m)
                    {
                        int? lsid = (guestM?.CanResumeSession == true)
                                    ? guestM.LastSessionId : null;
                        await SendTo(admin, NetworkMessage
                            .Create(MessageType.GuestDebtWarning,
                                    new { ComputerNumber = number,
                                          Outstanding    = gout,
                                          LastSessionId  = lsid }));
                        return;
                    }
                }
                mId    = guestMem.Id;
                mName  = guestMem.Username;
                isGuestPo = true;
            }

            // mId is always set by this point. The log name prefers the member's stored username
            // and falls back to the display name.
            string mLogName = ResolveMemberUsername(mId!.Value)
                              is { Length: > 0 } lu ? lu : mName;

            var pricingProfile = _db.GetPricingProfileForDeviceType(
                (int)computer.DeviceType);
            var session = _sessionService.StartPostpaidSession(
                computer.Id, computer.Number,
                computer.RatePerHour, mName, mId,
                playerCount, pricingProfile,
                (int)computer.DeviceType);
            // The starting employee is stored only when a name resolves.
            string? empNamePo = ResolveEmployeeName(
                admin.Employee?.Id);
            if (!string.IsNullOrEmpty(empNamePo))
                _db.SetSessionStartedBy(session.Id, empNamePo);
            ApplySession(computer, session);

            // Named members get their own files synced, while guests receive only configuration.
            if (!isGuestPo)
            {
                var poMember = _db.GetMemberById(mId!.Value);
                if (poMember != null)
                    await SyncPersonalFilesForMemberAsync(number, poMember.Username);
            }
            else
            {
                await SyncPersonalFilesConfigOnlyAsync(number);
            }

            // Guests receive an empty MemberUsername so the PC does not treat the guest account as
            // a login name.
            SendToPC(number, NetworkMessage.Create(
                MessageType.SessionStarted,
                new { SessionId       = session.Id,
                      MemberId        = mId,
                      MemberName      = mName,
                      MemberUsername  = isGuestPo ? "" : mLogName,
                      PackageId       = -1,
                      PackageName     = "Postpaid",
                      RatePerHour     = session.RatePerHour,
                      IsGuestSession  = isGuestPo }));

            // The logged rate adds the extra-player cost for each player above MinPlayers. For
            // example, a base of 10, MinPlayers of 2, 4 players and an extra cost of 3 gives 10 +
            // 2×3 = 16 per hour. A player count at or below MinPlayers adds nothing.
            LogActivity(admin.Employee?.Id, "postpaid_start",
                $"{ResolveDeviceName(number)} '{mLogName}' @ {MoneyFormatter.Format(computer.RatePerHour + Math.Max(0, playerCount - computer.MinPlayers) * computer.ExtraPlayerCostPerHour, LoadCurrency())}/hr ({playerCount}p)",
                computerNumber: number, memberId: mId, ip: admin.IpAddress);
            await SendOk(admin,
                $"Postpaid session started on {ResolveDeviceName(number)}");
            await NotifyAdmins(number);
            // Because mId always has a value here, the member update is broadcast for guests as
            // well.
            if (mId.HasValue) await BroadcastMemberUpdateAsync(mId.Value);
        }
    }
}
