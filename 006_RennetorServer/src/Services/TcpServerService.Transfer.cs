/*
 * Resumes an ended session on a different, free computer when an admin asks for it. The handler
 * first checks that the target is free, then moves a guest identity across computers if the ended
 * session belonged to the original computer's guest member. It then resumes the session using the
 * target's pricing profile and applies it to the target. After that it syncs personal files, tells
 * the target PC the session has started, logs the action and broadcasts member updates, and only
 * then answers the admin.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;

namespace Rennetor.Server.Services
{
    /// <summary>
    /// Session resume on another device (member + guest).
    /// </summary>
    public partial class TcpServerService
    {
        // ═════════════════════════════════════════════════════════
        // SESSION RESUME (member + guest)
        // ═════════════════════════════════════════════════════════

        private async Task HandleResumeSessionAsync(NetworkMessage msg, ConnectedClient admin)
        {
            // The payload must carry SessionId and TargetComputerNumber, since the casts below
            // read both directly.
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int sessionId = (int)data.SessionId;
            int targetComputerNum = (int)data.TargetComputerNumber;

            // If the target is not free, the handler stops here with the reason from
            // GetFreeConnected, before any database change.
            var (target, targetErr) = GetFreeConnected(targetComputerNum);
            if (target == null) { await SendError(admin, targetErr!); return; }

            int? preCreatedGuestMemberId = null;
            string? preCreatedGuestName = null;

            var endedSession = _db.GetSession(sessionId);

            // A guest transfer is considered only when the ended session had a member and the
            // target is a different computer number.
            if (endedSession?.MemberId != null && endedSession.ComputerNumber != targetComputerNum)
            {
                var leftGuest = _db.GetOrCreateGuestMember(endedSession.ComputerNumber, ComputerNameByNumber(endedSession.ComputerNumber));
                // The session is treated as a guest session only if its member is the guest member
                // for its original computer. For example, when PC-03's guest moves to PC-07, its
                // session is transferred to PC-07's guest member.
                if (leftGuest.Id == endedSession.MemberId.Value)
                {
                    var guestMember = _db.GetOrCreateGuestMember(targetComputerNum, ComputerNameByNumber(targetComputerNum));
                    preCreatedGuestMemberId = guestMember.Id;
                    preCreatedGuestName = guestMember.Username;
                    // This transfer runs before ResumeEndedSession, so the resume receives the
                    // target guest's id and name below.
                    _db.TransferGuestUserSession(leftGuest.Id, guestMember.Id);
                    Log($"GuestResume PC-{endedSession.ComputerNumber:D2}→PC-{targetComputerNum:D2}: {leftGuest.Username}→{guestMember.Username}");
                }
            }

            // Pricing follows the target's device type, not the original computer's.
            var pricingProfile = _db.GetPricingProfileForDeviceType((int)target.DeviceType);
            var (resumedSession, error) = _sessionService.ResumeEndedSession(
                sessionId, target.Id, target.Number, pricingProfile, (int)target.DeviceType,
                preCreatedGuestMemberId, preCreatedGuestName);

            if (resumedSession == null) { await SendError(admin, error!); return; }

            string staffName = admin.Employee?.Username ?? "";
            // The staff name is recorded only when the admin has a non-empty employee username.
            if (!string.IsNullOrEmpty(staffName)) _db.SetSessionStartedBy(resumedSession.Id, staffName);

            ApplySession(target, resumedSession);

            var sessionMember = resumedSession.MemberId != null
                ? _db.GetMemberById(resumedSession.MemberId.Value) : null;
            // Guest status comes from the stored member record, not from the session.
            bool resumeIsGuest = sessionMember?.IsGuest == true;

            // Members get their personal files synced by username, and guests get configuration
            // only. Sessions with no member sync nothing.
            if (sessionMember != null && !resumeIsGuest)
                await SyncPersonalFilesForMemberAsync(targetComputerNum, sessionMember.Username);
            else if (resumeIsGuest)
                await SyncPersonalFilesConfigOnlyAsync(targetComputerNum);

            // Guests are sent an empty MemberUsername, and members without a record are too.
            SendToPC(targetComputerNum, NetworkMessage.Create(MessageType.SessionStarted,
                new
                {
                    SessionId = resumedSession.Id,
                    MemberId = resumedSession.MemberId,
                    MemberName = resumedSession.MemberName,
                    MemberUsername = resumeIsGuest ? "" : sessionMember?.Username ?? "",
                    RemainingSeconds = resumedSession.TimeRemainingSeconds,
                    SessionType = resumedSession.Type.ToString(),
                    RatePerHour = resumedSession.RatePerHour,
                    PlayerCount = resumedSession.PlayerCount,
                    IsGuest = resumeIsGuest
                }));

            // The remaining minutes use integer division, so 150 seconds is logged as 2min.
            LogActivity(admin.Employee?.Id, "session_resumed",
                $"{ResolveDeviceName(targetComputerNum)} resumed session #{resumedSession.Id} ({resumedSession.TimeRemainingSeconds / 60}min remaining)",
                targetComputerNum, resumedSession.MemberId, admin.IpAddress, LogType.Employee);

            if (resumedSession.MemberId != null)
                await BroadcastMemberUpdateAsync(resumedSession.MemberId.Value);

            // These broadcasts run only after a guest transfer: the old guest's record, the
            // dismissed-debtor list, and the swap from the old guest id to the new one.
            if (preCreatedGuestMemberId != null && endedSession != null && endedSession.MemberId != null)
            {
                await BroadcastMemberUpdateAsync(endedSession.MemberId.Value);
                await BroadcastDismissedDebtorListAsync();
                await BroadcastGuestIdentitySwapAsync(endedSession.MemberId.Value, preCreatedGuestMemberId.Value);
            }

            // The admin receives OK only after every update and broadcast above has been awaited.
            await SendOk(admin, $"Session resumed on {ResolveDeviceName(targetComputerNum)}");
            await NotifyAdmins(targetComputerNum);
        }
    }
}
