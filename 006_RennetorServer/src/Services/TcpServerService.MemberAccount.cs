/*
 * Handles admin requests that change a member account: manual balance adjustment, locking or
 * unlocking one or many members, password reset, and flagging a profile update. Each handler
 * parses the message payload as dynamic JSON and reads fields by name. It then checks the target
 * member, refusing guests, or members in an active session for balance changes. It writes through
 * _db, records an activity log, replies with SendOk or SendError, and broadcasts the member's
 * updated state. Balance changes require a full-access employee, and password resets go through
 * CheckAdminPermission.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rennetor.Server.Data;
using Serilog;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        private async Task HandleAdjustMemberBalance(ConnectedClient admin, NetworkMessage msg)
        {
            // A null Employee also fails the != true test, so unauthenticated clients are rejected
            // here.
            if (admin.Employee?.IsFullAccess != true) { await SendError(admin, "Balance adjustment requires a full-access account."); return; }

            var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            // Missing or non-numeric fields make these casts throw, and this method does not catch
            // them.
            int    memberId = (int)data!.MemberId;
            decimal offset   = (decimal)data.Offset;
            // A missing Reason becomes an empty string and is then rejected by the whitespace
            // check below.
            string  reason   = ((string?)data.Reason)?.Trim() ?? "";

            // Negative offsets are debits, and nothing here bounds how low the resulting balance
            // may go.
            if (offset == 0)                        { await SendError(admin, "Offset must be non-zero."); return; }
            if (string.IsNullOrWhiteSpace(reason))  { await SendError(admin, "A reason is required."); return; }

            var member = _db.GetMemberById(memberId);
            if (member == null) { await SendError(admin, "Member not found."); return; }

            // Block if member is currently in a session — they should pay as normal
            if (_sessionService.GetActiveSessionByMemberId(memberId) != null)
            {
                await SendError(admin, $"{member.Username} has an active session. End the session before adjusting their balance.");
                return;
            }

            string currency = LoadCurrency();
            // The balance is read before the change so the log can show both values, e.g. before
            // 10, offset -3 gives after 7, sign "-" and a displayed amount of 3.
            decimal before  = _db.GetMemberBalance(memberId);

            // Update balance — positive = credit, negative = debit
            _db.AddBalance(memberId, offset);
            // The new balance is re-read from the database rather than computed as before plus
            // offset.
            decimal after = _db.GetMemberBalance(memberId);

            // The amount is formatted with Math.Abs, so the sign is carried separately; since zero
            // was rejected, >= 0 here means positive.
            string sign = offset >= 0 ? "+" : "-";

            // Marked financial with Cost as the absolute offset, but unpaid and with no payment
            // method, matching the Details text saying it is excluded from financial reports.
            _db.AddLog(new ActivityLog
            {
                EmployeeId      = admin.Employee?.Id,
                EmployeeName    = ResolveEmployeeName(admin.Employee?.Id),
                MemberId        = memberId,
                MemberUsername  = ResolveMemberUsername(memberId),
                LogType         = LogType.Financial,
                Action          = "balance_adjusted",
                Details         = $"Manual balance adjustment {sign}{Rennetor.Shared.Helpers.MoneyFormatter.Format(Math.Abs(offset), currency)} — {reason} | Before: {Rennetor.Shared.Helpers.MoneyFormatter.Format(before, currency)} → After: {Rennetor.Shared.Helpers.MoneyFormatter.Format(after, currency)} | Excluded from financial reports",
                Note            = reason,
                IsFinancial     = true,
                Cost            = Math.Abs(offset),
                UserBalance     = after,
                PaymentMethod   = null,
                IsPaid          = false,
                IpAddress       = admin.IpAddress,
            });

            // Unlike the other handlers, this broadcast is awaited before the reply is sent.
            await BroadcastMemberUpdateAsync(memberId);
            await SendOk(admin, $"Balance adjusted {sign}{Rennetor.Shared.Helpers.MoneyFormatter.Format(Math.Abs(offset), currency)} — new balance: {Rennetor.Shared.Helpers.MoneyFormatter.Format(after, currency)} (not counted in financial reports).");
        }

        private async Task HandleSetMemberLocked(ConnectedClient admin, NetworkMessage msg)
        {
            var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int memberId = (int)data!.MemberId;
            bool locked  = (bool)data.Locked;
            // Guests can never be locked
            var member = _db.GetMemberById(memberId);
            // An id that matches no member gives null, which passes this guest check, so
            // SetMemberLocked is still called for it.
            if (member?.IsGuest == true)
            {
                await SendError(admin, "Guest accounts cannot be locked.");
                return;
            }
            _db.SetMemberLocked(memberId, locked);
            // MEMBER SECURITY EVENT
            LogActivity(admin.Employee?.Id,
                        locked ? "member_locked" : "member_unlocked",
                        $"Member {memberId} {(locked ? "locked" : "unlocked")} by {admin.Employee?.Username}",
                        0, memberId, admin.IpAddress, LogType.Member);
            await SendOk(admin, locked ? "Member locked" : "Member unlocked");
            // The broadcast is discarded rather than awaited, so the reply goes first and any
            // exception from that task is not observed here.
            _ = BroadcastMemberUpdateAsync(memberId);
        }

        private async Task HandleBatchSetMemberLocked(ConnectedClient admin, NetworkMessage msg)
        {
            var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            bool locked = (bool)data!.Locked;
            // MemberIds must be a JSON array; duplicate ids are processed and counted once per
            // occurrence.
            var ids = ((JArray)data.MemberIds).Select(x => (int)x).ToList();
            int successCount = 0, skippedGuests = 0;
            foreach (var id in ids) 
            { 
                var member = _db.GetMemberById(id);
                // Only guests are skipped; unknown ids fall through and count as successes.
                if (member?.IsGuest == true) { skippedGuests++; continue; }
                _db.SetMemberLocked(id, locked);
                // MEMBER SECURITY EVENT
                LogActivity(admin.Employee?.Id,
                            locked ? "member_locked" : "member_unlocked",
                            $"Member {id} {(locked ? "locked" : "unlocked")} by {admin.Employee?.Username}",
                            0, id, admin.IpAddress, LogType.Member);
                successCount++;
                // Each broadcast is started without waiting, so updates for several ids may run
                // concurrently.
                _ = BroadcastMemberUpdateAsync(id);
            }
            string action = locked ? "locked" : "unlocked";
            // For example, three ids including one guest, with locked true, give "2 member(s)
            // locked. 1 guest account(s) skipped."
            string msg2 = skippedGuests > 0
                ? $"{successCount} member(s) {action}. {skippedGuests} guest account(s) skipped."
                : $"{successCount} member(s) {action}.";
            await SendOk(admin, msg2);
        }

        private async Task HandleResetPassword(ConnectedClient admin, NetworkMessage msg)
        {
            // When the permission check fails, this method returns without sending a reply of its
            // own.
            if (!await CheckAdminPermission(admin, "admin:resetpassword")) return;
            var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int memberId = (int)data!.MemberId;
            // Guests have no password to reset
            var member = _db.GetMemberById(memberId);
            if (member?.IsGuest == true) { await SendError(admin, "Guest accounts have no password to reset."); return; }
            _db.ResetMemberPassword(memberId);
            // The log falls back to "admin" when the employee has no username.
            LogActivity(admin.Employee?.Id, "password_reset", $"Password reset by {admin.Employee?.Username ?? "admin"}", 0, memberId, admin.IpAddress, LogType.Member);
            await SendOk(admin, "Password reset - member will set new password on next login");
        }

        private async Task HandleSetNeedsProfile(ConnectedClient admin, NetworkMessage msg)
        {
            var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int memberId   = (int)data!.MemberId;
            bool needs     = (bool)data.Needs;
            // Guests have no profile to update
            var member = _db.GetMemberById(memberId);
            if (member?.IsGuest == true) { await SendError(admin, "Guest accounts cannot be asked to update their profile."); return; }
            // The same flag setter both sets and clears the request, depending on Needs, although
            // the reply text always describes setting it.
            _db.SetMemberNeedsProfileUpdate(memberId, needs);
            // Member security — asking member to update profile
            LogActivity(admin.Employee?.Id, "profile_update_requested", $"Profile update request set={needs} by {admin.Employee?.Username ?? "admin"}", 0, memberId, admin.IpAddress, LogType.Member);
            await SendOk(admin, "Member will update their profile on next login");
            _ = BroadcastMemberUpdateAsync(memberId);
        }
    }
}
