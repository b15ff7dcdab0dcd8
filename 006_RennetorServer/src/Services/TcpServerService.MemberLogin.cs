/*
 * Handles member sign-in from a client PC and the personal-files config pushes tied to it. A login
 * request passes through device, account-status, first-login, session-limit and balance checks,
 * each of which can end it with a failed LoginResponse. If all pass, a session starts, the config
 * sync goes out, and then the success reply. A member flagged for first login or password reset
 * gets FirstLoginRequired instead. The connection is remembered in a weak table so that only its
 * next setup request, for the same member id, is accepted. On logout, a drain step waits up to 20
 * seconds for the client to signal that its personal-files restore is done.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using Newtonsoft.Json;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using ComputerStatus = Rennetor.Shared.Models.ComputerStatus;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    /// <summary>
    /// Maps a connection to the member id it was told to set up. Being weak-keyed, an entry never
    /// keeps a dropped connection alive. It is written at first-login detection and consumed once
    /// by HandleFirstLoginSetup.
    /// </summary>
    private readonly ConditionalWeakTable<ConnectedClient, StrongBox<int>> _pendingFirstLoginSetups = new();

    private async Task HandleLoginRequest(ConnectedClient client, NetworkMessage msg)
    {
        dynamic payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        string username = (string)payload.Username;
        string password = (string)payload.Password;

        Computer? computer;
        lock (_computersLock) { computer = FindById(client.ComputerId); }

        // Checked before out-of-order, so a disabled or busy device reports "not available" even
        // if it is also out of order.
        if (computer == null || computer.IsDisabled || computer.Status != ComputerStatus.Free)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.LoginResponse, new { success = false, message = "Device is not available." }));
            return;
        }

        if (computer.IsOutOfOrder)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.LoginResponse, new { success = false, message = "Device is out of order." }));
            return;
        }

        // Only "locked", "notfound" and "wrongpassword" are rejected here. Any other status still
        // has to pass ValidateMember below.
        var loginStatus = _db.CheckMemberLoginStatus(username, password);
        if (loginStatus == "locked")
        {
            await SendTo(client, NetworkMessage.Create(MessageType.LoginResponse, new { success = false, message = "Your account is locked. Please contact staff at the counter." }));
            return;
        }
        // Both cases share one message, so the reply does not reveal whether the username exists.
        if (loginStatus == "notfound" || loginStatus == "wrongpassword")
        {
            await SendTo(client, NetworkMessage.Create(MessageType.LoginResponse, new { success = false, message = "Invalid username or password." }));
            return;
        }

        var member = _db.ValidateMember(username, password);
        if (member == null)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.LoginResponse, new { success = false, message = "Invalid username or password." }));
            return;
        }

        // No session starts here. The client must send a setup request and then log in again.
        if (member.IsFirstLogin || member.NeedsPasswordReset)
        {
            _pendingFirstLoginSetups.AddOrUpdate(client, new StrongBox<int>(member.Id));
            await SendTo(client, NetworkMessage.Create(MessageType.FirstLoginRequired, new {
                memberId = member.Id,
                username = member.Username,
                isPasswordReset = member.NeedsPasswordReset,
                needsProfileUpdate = member.NeedsProfileUpdate
            }));
            return;
        }

        // Max simultaneous sessions check
        var groups = _db.GetUserGroups();
        var memberGroup = groups.FirstOrDefault(g => g.Id == member.UserGroupId);
        // A member with no matching group gets a limit of 1. A limit of 0 or below skips the check
        // entirely. With a limit of 2 and 2 active sessions, login is refused.
        int maxSessions = memberGroup?.MaxSimultaneousSessions ?? 1;
        if (maxSessions > 0)
        {
            int activeCount = _sessionService.GetActiveSessionCountByMemberId(member.Id);
            if (activeCount >= maxSessions)
            {
                await SendTo(client, NetworkMessage.Create(MessageType.LoginResponse, new {
                    success = false,
                    message = $"Maximum simultaneous logins ({maxSessions}) reached for this account."
                }));
                return;
            }
        }

        var sessionBonusBalance = _db.GetSessionApplicableBonusBalance(member.Id);
        // A negative MaxDebt adds nothing. Bonus balance counts here but is left out of the
        // balance sent in the reply.
        var available = member.Balance + sessionBonusBalance + member.TimeBalance + Math.Max(0, member.MaxDebt);
        // Requires funds for at least one minute. At 120 per hour, one minute costs 2: available
        // 1.5 gives 90 < 120 and is refused, while 2 gives 120 and passes. Free devices (rate 0)
        // skip this.
        if (computer.RatePerHour > 0 && available * 60 < computer.RatePerHour)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.LoginResponse, new { success = false, message = "Insufficient balance." }));
            return;
        }

        var loginPricingProfile = _db.GetPricingProfileForDeviceType((int)computer.DeviceType);
        var (session, sessionError) = _sessionService.StartMemberSession(computer.Id, computer.Number, username, password, computer.RatePerHour, false, (int)computer.DeviceType, loginPricingProfile);
        if (session == null)
        {
            // The session service supplies the failure text, which is passed straight to the
            // client.
            await SendTo(client, NetworkMessage.Create(MessageType.LoginResponse, new { success = false, message = sessionError }));
            return;
        }

        // The session is applied before the file config sync and LoginResponse are sent, so the
        // computer already shows as in use when the client gets them.
        ApplySession(computer, session);
        // Runs only after a session exists, so refused logins never update the last-login time.
        _db.UpdateMemberLastLogin(member.Id);
        client.ActiveMemberUsername = member.Username;
        LogActivity(null, "member_login", member.Username + " → " + ResolveDeviceName(computer.Number), computer.Number, member.Id, client.IpAddress, LogType.Login);

        // ── File sync ──────────────────────────────────────────────────────
        await SendPersonalFilesConfigSync(client);

        // ── Send LoginSuccess ──────────────────────────────────────────────
        await SendTo(client, NetworkMessage.Create(MessageType.LoginResponse, new
        {
            success = true,
            sessionId = session.Id,
            memberId = member.Id,
            memberName = session.MemberName,
            username = member.IsGuest ? "" : member.Username,
            remainingSeconds = session.TimeRemainingSeconds,
            sessionType = session.Type.ToString(),
            ratePerHour = session.RatePerHour,
            mouseSpeed = member.MouseSpeed,
            balance = member.Balance + member.TimeBalance,
            maxDebt = member.MaxDebt,
            allowBalanceTransfer = _db.GetSetting("AllowBalanceTransfer", "1") == "1",
            leaderboardOptOut = member.LeaderboardOptOut,
            accentColor = member.AccentColor,
            requireRulesAcceptance = !member.IsGuest && !member.RulesAccepted && _db.GetSetting("RequireRulesAcceptance", "0") == "1"
        }));

        Log($"{member.Username} logged in on PC-{computer.Number:D2}");
        // Admins and member views are refreshed after the client already has its success reply.
        await NotifyAdmins(computer.Number);
        await BroadcastMemberUpdateAsync(member.Id);
    }

    // ── Personal Files ────────────────────────────────────────────────────

    /// <summary>Send the active config metadata to a member's PC. Skipped if the device is known and has no client.</summary>
    private async Task SendPersonalFilesConfigSync(ConnectedClient client)
    {
        Computer? computer;
        lock (_computersLock) { computer = Find(client.ComputerNumber); }
        // An unknown device (null) still gets the sync. Only a known device without a client is
        // skipped.
        if (computer != null && !computer.HasClient)
            return;

        // Only active configs are sent, so an empty list can go out when none are active.
        var configs = _db.GetPersonalFileConfigs().Where(c => c.IsActive).ToList();
        await SendTo(client, NetworkMessage.Create(MessageType.PersonalFilesConfigSync, new { configs }));
    }

    /// <summary>Push PUF to member's PC. Uses PersonalFileConfig (includes LocalZipSubFolder).</summary>
    private async Task SyncPersonalFilesForMemberAsync(ConnectedClient client, string username)
    {
        // Records the member on the connection before syncing. The sync itself only sends config
        // metadata.
        client.ActiveMemberUsername = username;
        await SendPersonalFilesConfigSync(client);
    }

    private async Task SyncPersonalFilesForMemberAsync(int computerNumber, string username)
    {
        // Picks the first connection of type "client" for that computer number. If none is
        // connected, nothing is sent.
        var target = _clients.Values.FirstOrDefault(x => x.ClientType == "client" && x.ComputerNumber == computerNumber);
        if (target != null)
            await SyncPersonalFilesForMemberAsync(target, username);
    }

    /// <summary>Called after admin saves or deletes a PUF config file.</summary>
    private async Task SyncPersonalFilesConfigOnlyAsync(int computerNumber)
    {
        var target = _clients.Values.FirstOrDefault(x => x.ClientType == "client" && x.ComputerNumber == computerNumber);
        if (target != null)
            await SendPersonalFilesConfigSync(target);
    }

    // ── Personal Files restore on logout (waits for response) ────────────

    private async Task DrainPersonalFilesLogoutSyncAsync(int computerNumber)
    {
        Computer? computer;
        lock (_computersLock) { computer = Find(computerNumber); }
        if (computer == null || !computer.HasClient)
            return;

        var srcClient = _clients.Values.FirstOrDefault(x => x.ClientType == "client" && x.ComputerNumber == computerNumber);
        if (srcClient == null)
            return;

        // With no active configs there is nothing to restore, so the wait is skipped.
        if (!_db.GetPersonalFileConfigs().Any(c => c.IsActive))
            return;

        // Continuations run asynchronously, so whoever completes this task does not run the rest
        // of the logout inline.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        srcClient.PendingPufSyncCompleteTcs = tcs;
        try
        {
            // A timeout does not throw. After 20 seconds the logout simply continues whether or
            // not the client answered.
            await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(20)));
        }
        finally
        {
            // Clears the slot only if it still holds this task, so a newer pending sync set
            // meanwhile is left in place.
            if (ReferenceEquals(srcClient.PendingPufSyncCompleteTcs, tcs))
                srcClient.PendingPufSyncCompleteTcs = null;
        }
    }

    private async Task HandleFirstLoginSetup(ConnectedClient client, NetworkMessage msg)
    {
        dynamic payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int memberId = (int)payload.MemberId;
        string fullName = (string)(payload.FullName ?? "");
        string phone = (string)(payload.Phone ?? "");
        string newPassword = (string)payload.Password;
        // A missing flag means a normal first login.
        bool isPasswordReset = payload.IsPasswordReset != null && (bool)payload.IsPasswordReset;
        string birthDate = (string?)payload.BirthDate ?? "";

        // A blank birth date is stored as null rather than as an empty string.
        if (string.IsNullOrWhiteSpace(birthDate)) birthDate = null!;

        // Setup is accepted only from the connection that received FirstLoginRequired, and only
        // for that same member id. Any other request is told to log in again.
        if (!_pendingFirstLoginSetups.TryGetValue(client, out var pending) || pending.Value != memberId)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.LoginResponse, new
            {
                success = false,
                message = "Please log in again to complete profile setup."
            }));
            return;
        }
        // Removed before the database write, so each FirstLoginRequired allows exactly one setup
        // attempt.
        _pendingFirstLoginSetups.Remove(client);

        // A reset keeps the stored name and phone and ignores the ones the client sent. Birth date
        // is passed as null.
        if (isPasswordReset)
        {
            var member = _db.GetMemberById(memberId);
            _db.CompleteFirstLogin(memberId, member?.FullName ?? "", member?.Phone ?? "", newPassword, null);
        }
        else
            _db.CompleteFirstLogin(memberId, fullName, phone, newPassword, birthDate);

        // Reported with success false on purpose: no session exists yet, so the client must log in
        // again.
        await SendTo(client, NetworkMessage.Create(MessageType.LoginResponse, new
        {
            success = false,
            message = "Profile setup complete. Please log in to start your session."
        }));
    }
}
