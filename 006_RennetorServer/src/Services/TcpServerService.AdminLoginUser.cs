/*
 * Handles several admin-panel and client messages for the TCP server: an admin logging a member
 * onto a numbered device, client reports of mouse speed, rules acceptance, firewall state and
 * admin mode, a member's balance query, and the admin's computer list. Each handler reads its JSON
 * payload as dynamic, looks at the device's active session or at the shared computer list under
 * _computersLock, writes through _db, and answers with SendOk/SendError, SendToPC or NotifyAdmins.
 * When no free connected device exists, the admin login falls back to a Wake-on-LAN broadcast and
 * a pending entry keyed by computer number.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    // =====================================================================
    // Admin-initiated login (by member username from admin panel)
    // =====================================================================
    private async Task HandleAdminLoginUser(ConnectedClient admin, NetworkMessage msg)
    {
        // The payload must carry ComputerNumber and Username; a missing or non-numeric
        // ComputerNumber makes the int cast throw, and this handler has no try/catch of its own.
        dynamic payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int number = (int)payload.ComputerNumber;
        string uname = (string)payload.Username;

        // GetFreeConnected gives either a usable device or null plus a failure text; that text is
        // only reported when Wake-on-LAN cannot be tried.
        var (free, fail) = GetFreeConnected(number);
        if (free == null)
        {
            Computer? target;
            // The lookup runs under _computersLock because the computer list is shared with the
            // other handlers.
            lock (_computersLock) { target = Find(number); }

            // Wake-on-LAN needs a stored MAC address; a device without one falls through to the
            // error reply.
            if (target != null && !string.IsNullOrEmpty(target.MacAddress))
            {
                SendWakeOnLan(target.MacAddress);
                // Assigning by index replaces any earlier pending entry for the same number, so
                // the most recent username wins.
                _pendingWolSessions[number] = new PendingWolInfo(uname);

                lock (_computersLock)
                {
                    // The device is marked InUse with a "(WoL)" suffix before any session exists,
                    // so admins see it reserved while it boots.
                    target.Status = ComputerStatus.InUse;
                    target.ActiveMemberName = uname + " (WoL)";
                }
                await NotifyAdmins(number);
                await SendOk(admin, $"Wake-on-LAN sent to {ResolveDeviceName(number)}. '{uname}' will be logged in automatically when device connects.");
                return;
            }

            await SendError(admin, fail ?? "Device not available.");
            return;
        }

        // The member is looked up only on this path; the Wake-on-LAN branch above stores the
        // username without checking it.
        var member = _db.GetMemberByUsername(uname);
        if (member == null) { await SendError(admin, $"Member '{uname}' not found."); return; }

        // --- Simultaneous session limit (admin path) ---
        int maxSim = _db.GetUserGroups().FirstOrDefault(g => g.Id == member.UserGroupId)?.MaxSimultaneousSessions ?? 1;
        // If the member's group is not found the limit falls back to 1, and a limit of 0 or less
        // turns the check off.
        if (maxSim > 0 && _sessionService.GetActiveSessionCountByMemberId(member.Id) >= maxSim)
        {
            await SendError(admin, $"'{uname}' has reached the maximum simultaneous logins ({maxSim}) allowed for their account.");
            return;
        }

        // Funds must cover at least one minute at the device rate, and a negative MaxDebt counts
        // as zero. Example: at 120 per hour one minute costs 2, so funds of 1.5 give 90 < 120 and
        // are rejected, while funds of 2 give 120 and pass.
        decimal totalFunds = member.Balance + member.BonusBalance + member.TimeBalance
                            + Math.Max(0, member.MaxDebt);
        if (free.RatePerHour > 0 && totalFunds * 60 < free.RatePerHour)
        {
            await SendError(admin, "Insufficient balance.");
            return;
        }

        var pricingProfile = _db.GetPricingProfileForDeviceType((int)free.DeviceType);
        // The password is bypassed with an empty string because the admin starts the session; on
        // failure session is null and result holds the reason.
        var (session, result) = _sessionService.StartMemberSession(free.Id, free.Number, uname, "",
            ratePerHour: free.RatePerHour, bypassPassword: true,
            deviceTypeInt: (int)free.DeviceType, profile: pricingProfile);
        if (session == null)
        {
            // Only a result beginning with "FIRST_LOGIN:" is reworded for the admin; any other
            // result is shown unchanged.
            var errorMsg = result.StartsWith("FIRST_LOGIN:")
                ? $"'{uname}' must complete first-time password setup from a device before they can be logged in."
                : result;
            await SendError(admin, errorMsg);
            return;
        }

        ApplySession(free, session);
        _db.UpdateMemberLastLogin(member.Id);
        string adminName = ResolveEmployeeName(admin.Employee?.Id);
        // This runs after the session exists because it needs session.Id to record which employee
        // started it.
        _db.SetSessionStartedBy(session.Id, adminName);

        LogActivity(admin.Employee?.Id, "member_login",
            $"{uname} → {ResolveDeviceName(number)} (by {adminName})", number, member.Id, admin.IpAddress);

        // An empty FullName falls back to the username for display on the device.
        string displayName = member.FullName.Length > 0 ? member.FullName : member.Username;

        // Sync personal files for the newly logged-in member.
        if (!member.IsGuest)
        {
            // Guests get no personal file sync, and the message below also sends them an empty
            // Username.
            await SyncPersonalFilesForMemberAsync(number, member.Username);
        }

        // Besides session timing and rate, the client receives the member's display preferences so
        // it can apply them as the session starts.
        SendToPC(number, NetworkMessage.Create(MessageType.SessionStarted,
            new
            {
                SessionId = session.Id, MemberId = member.Id, Name = displayName,
                Username = member.IsGuest ? "" : member.Username,
                session.TimeRemainingSeconds, Type = session.Type.ToString(),
                session.RatePerHour,
                HideFromLeaderboard = member.LeaderboardOptOut,
                AccentColor = member.AccentColor,
                MouseSpeed = member.MouseSpeed,
                IsGuest = member.IsGuest
            }));

        await SendOk(admin, $"'{uname}' logged in on {ResolveDeviceName(number)}.");
        await NotifyAdmins(number);
        await BroadcastMemberUpdateAsync(member.Id);
    }

    /// <summary>
    /// The speed is stored for the member of this device's active session; with no member session
    /// nothing is saved, and any payload error is ignored.
    /// </summary>
    private void HandleUpdateMouseSpeed(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int speed = (int)data.Speed;
            var active = _sessionService.GetActiveSession(client.ComputerId);
            if (active != null && active.Session.MemberId.HasValue)
            {
                _db.SetMemberMouseSpeed(active.Session.MemberId.Value, speed);
            }
        }
        catch { }
    }

    private void HandleAcceptRules(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int memberId = (int)data.MemberId;
            var active = _sessionService.GetActiveSession(client.ComputerId);
            // Only the member currently in session on this device can be marked as having accepted
            // the rules; a different MemberId is dropped without a reply.
            if (active == null || !active.Session.MemberId.HasValue
                || active.Session.MemberId.Value != memberId)
                return;
            _db.SetMemberRulesAccepted(memberId);
            // A null employee id records this as a client-side action rather than an admin one.
            LogActivity(null, "rules_accepted", $"Member #{memberId} accepted the club rules",
                client.ComputerNumber, memberId, client.IpAddress);
        }
        catch { }
    }

    // =====================================================================
    // Client firewall & network security status
    // =====================================================================
    private void HandleClientNetworkStatus(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            // Missing fields default to false and an empty profile, so a partial report still
            // overwrites both values.
            bool firewallEnabled = data.FirewallEnabled != null && (bool)data.FirewallEnabled;
            string networkProfile = data.NetworkProfile != null ? (string)data.NetworkProfile : "";

            Computer? computer;
            lock (_computersLock) { computer = Find(client.ComputerNumber); }
            if (computer == null) return;

            computer.FirewallEnabled = firewallEnabled;
            computer.NetworkProfile = networkProfile;

            // Both the in-memory computer and its stored row receive the same values.
            _db.UpdateComputerNetworkStatus(computer.Id, firewallEnabled, networkProfile);
        }
        catch { }
    }

    // =====================================================================
    // Client Admin Mode status
    // =====================================================================
    private async Task HandleClientAdminMode(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            // A missing IsAdminMode makes this cast throw, which is caught, so admins are not
            // notified in that case.
            bool isAdminMode = (bool)data.IsAdminMode;

            lock (_computersLock)
            {
                var computer = Find(client.ComputerNumber);
                if (computer != null)
                {
                    computer.IsAdminMode = isAdminMode;
                    
                    // If disabling admin mode, also restart idle timer if they are still free
                    if (!isAdminMode && computer.Status == ComputerStatus.Free)
                    {
                        // The idle timer restarts only when admin mode is switched off on a Free
                        // device with no session id; switching it on leaves IdleSince as it was.
                        if (computer.ActiveSessionId == null)
                            computer.IdleSince = DateTime.Now;
                    }
                }
            }
            // NotifyAdmins is awaited outside the lock, since C# does not allow await inside a
            // lock block.
            await NotifyAdmins(client.ComputerNumber);
        }
        catch { }
    }

    // =====================================================================
    // Query member's own personal balance (not shared device balance)
    // =====================================================================
    private async Task HandleGetMemberBalance(ConnectedClient client)
    {
        // The client gets a reply only when its device has an active session tied to a member;
        // otherwise the request is silently ignored.
        var active = _sessionService.GetActiveSession(client.ComputerId);
        if (active == null) return;

        if (active.Session.MemberId == null) return;

        var member = _db.GetMemberById(active.Session.MemberId.Value);
        if (member == null) return;

        // Balances come from the stored member record while time and rate come from the live
        // session; IsExtension is true once BalanceExtendedSeconds is above zero.
        SendToPC(client.ComputerNumber, NetworkMessage.Create(
            MessageType.MemberBalanceResult,
            new
            {
                Balance = member.Balance,
                BonusBalance = member.BonusBalance,
                TimeBalance = member.TimeBalance,
                TimeRemainingSeconds = active.Session.TimeRemainingSeconds,
                RatePerHour = active.Session.RatePerHour,
                IsExtension = active.BalanceExtendedSeconds > 0,
                SessionType = active.Session.Type.ToString()
            }));
    }

    private static void SendWakeOnLan(string mac)
    {
        // Colon, dash and dot separators are stripped, so "AA-BB-CC-DD-EE-FF" becomes 12 hex
        // digits; any other length is silently ignored.
        mac = mac.Replace(":", "").Replace("-", "").Replace(".", "").Trim();
        if (mac.Length != 12) return;
        var macBytes = new byte[6];
        for (int i = 0; i < 6; i++) macBytes[i] = Convert.ToByte(mac.Substring(i * 2, 2), 16);

        // Standard magic packet: six 0xFF bytes followed by the MAC repeated 16 times, 6 + 16 × 6
        // = 102 bytes, with repetition rep written at offset rep × 6.
        var packet = new byte[102];
        for (int i = 0; i < 6; i++) packet[i] = 0xFF;
        for (int rep = 1; rep <= 16; rep++) Buffer.BlockCopy(macBytes, 0, packet, rep * 6, 6);

        try
        {
            using var udp = new System.Net.Sockets.UdpClient();
            udp.EnableBroadcast = true;
            udp.Send(packet, packet.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, 9));
        }
        catch { }
    }

    // =====================================================================
    // Computer list handler
    // =====================================================================
    private async Task SendComputerList(ConnectedClient admin)
    {
        List<Computer> visible;
        lock (_computersLock)
        {
            // ToList copies the filtered devices inside the lock, so SendTo serializes a snapshot
            // after the lock is released.
            visible = _computers.Where(c => IsAdminAllowed(admin, c.Number)).ToList();
        }

        await SendTo(admin, NetworkMessage.Create(MessageType.ComputerList, visible));
    }


}
