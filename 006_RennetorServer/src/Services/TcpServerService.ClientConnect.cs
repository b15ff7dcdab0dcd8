/*
 * Handles a client machine's Hello message. It refuses the connection with a ComputerLocked reason
 * when the computer number is not registered, when its device type runs no client, or when the
 * client connects from an IP other than the bound one. A disabled device stays connected but
 * locked. Otherwise it reconciles the computer's status under _computersLock, registers the
 * connection in _clients and drops any older connection with the same number. It then pushes a
 * fixed sequence of setup messages: autologin, catalogs, time, staff, offline replay, a resumed or
 * WoL session, display, lock state, security, theme, locale, flags and gated content, and finally
 * notifies admins.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Server.Services;

/// <summary>
/// Custom TCP server. Handles client connections and message routing.
/// </summary>
public partial class TcpServerService
{
    /// <summary>
    /// msg is the already-read Hello and client is the new connection; every refusal path returns
    /// before the client is added to _clients, so a refused connection is never tracked here.
    /// </summary>
    private async Task HandleClientLoopAsync(ConnectedClient client, NetworkMessage msg)
    {
        // Step 1: Read Hello
        var hello  = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        // The payload is read as dynamic, so a missing or non-numeric ComputerNumber makes this
        // cast throw, and nothing in this method catches it.
        int computerNumber = (int)hello.ComputerNumber;

        // ComputerNumber is set before the lookup because the duplicate-connection search further
        // down matches other clients by this field.
        client.ClientType     = "client";
        client.ComputerNumber = computerNumber;

        // Step 2: Look up computer
        Computer? computer;
        // Find runs under _computersLock, but the returned reference is read without the lock in
        // the checks that follow.
        lock (_computersLock) computer = Find(computerNumber);

        if (computer == null)
        {
            // The D2 format pads the number to two digits, so computer 7 logs as "PC-07".
            Log($"PC-{computerNumber:D2}: connection refused — device ID not registered");
            await SendTo(client, NetworkMessage.Create(MessageType.ComputerLocked, new { reason = "notfound" }));
            return;
        }

        // Step 3: Check device type has client access
        if (!computer.HasClient)
        {
            Log($"PC-{computerNumber:D2}: connection refused — device type '{computer.DeviceTypeName}' does not run a client");
            await SendTo(client, NetworkMessage.Create(MessageType.ComputerLocked, new { reason = "noclient" }));
            return;
        }

        // Step 4: Verify IP if already bound
        if (!string.IsNullOrWhiteSpace(computer.BoundIp) && computer.BoundIp != client.IpAddress)
        {
            Log($"PC-{computerNumber:D2}: connection rejected — IP mismatch: {computer.BoundIp}");
            await SendTo(client, NetworkMessage.Create(MessageType.ComputerLocked, new { reason = "ipmismatch" }));
            return;
        }

        // Step 4b: Check if device is disabled — allow connection but lock out all operations
        if (computer?.IsDisabled == true)
        {
            Log($"PC-{computerNumber:D2}: device disabled — keeping connection, client locked");
            client.ComputerNumber = computerNumber;
            if (computer != null)
            {
                client.ComputerId = computer.Id;
                lock (_computersLock)
                {
                    computer.IsConnected = true;
                    computer.IpAddress = client.IpAddress;
                }
            }

            _clients[client.Id] = client;

            // Tell the client it's disabled
            await SendTo(client, NetworkMessage.Create(MessageType.ComputerLocked, new { reason = "disabled" }));

            // Notify admins so the UI shows the lock
            await NotifyAdmins(computerNumber);

            return; // Don't proceed with normal connection flow
        }

                // Step 5: Handle session and status
                lock (_computersLock)
                {
                    if (computer != null)
                    {
                        computer.IsConnected = true;
                        computer.IpAddress   = client.IpAddress;
                        client.ComputerId = computer.Id;
                        // The database IP update runs while _computersLock is held, so other
                        // threads needing the lock wait on this write.
                        _db.UpdateComputerIp(computer.Id, client.IpAddress);

                        // Status reconciliation: Offline becomes Locked when out of order,
                        // otherwise Free with IdleSince reset; Free only resets IdleSince; InUse
                        // with neither an active session nor a pending WoL entry is cleared.
                        if (computer.Status == ComputerStatus.Offline)
                        {
                            // No session found on connection → always Available.
                            // Respect IsOutOfOrder flag — force to Locked if out of order.
                            if (computer.IsOutOfOrder)
                            {
                                computer.Status = ComputerStatus.Locked;
                            }
                            else
                            {
                                computer.Status = ComputerStatus.Free;
                                computer.IdleSince = DateTime.Now;
                            }
                        }
                        else if (computer.Status == ComputerStatus.Free)
                        {
                            computer.IdleSince = DateTime.Now;
                        }
                        else if (computer.Status == ComputerStatus.InUse)
                        {
                            bool hasSession = _sessionService.GetActiveSession(computer.Id) != null;
                            bool hasPendingWol = _pendingWolSessions.ContainsKey(computerNumber);

                            // Clear InUse if no session and no pending WoL
                            if (!hasSession && !hasPendingWol)
                            {
                                ClearComputer(computer);
                                // IsConnected and IdleSince are set after ClearComputer so these
                                // values stand whatever that call resets.
                                computer.IsConnected = true;
                                computer.IdleSince = DateTime.Now;
                            }
                        }
                    }
                }
        // A pending WoL entry forces InUse and overrides the Free or Locked result above, holding
        // the device for the session started further down.
        if (_pendingWolSessions.ContainsKey(computerNumber))
        {
            lock (_computersLock)
            {
                var c = Find(computerNumber);
                if (c != null) c.Status = ComputerStatus.InUse;
            }
        }

        // The client is registered before the duplicate search so that search can exclude it by
        // Id.
        _clients[client.Id] = client;

        // Step 6: Push autologin if staff credentials are configured
        var autoLoginUsername = _db.GetSetting("AutoLoginUsername", "");
        // An empty AutoLoginUsername setting skips autologin entirely.
        if (!string.IsNullOrWhiteSpace(autoLoginUsername))
        {
            var encPwd = _db.GetSetting("AutoLoginPassword", "");
            string autoLoginPassword;
            // With the "DPAPI:" prefix, the text after the first six characters is base64-decoded
            // and unprotected with machine scope; any failure gives an empty password rather than
            // aborting the connection. Without the prefix the stored value is sent as is.
            if (encPwd.StartsWith("DPAPI:", StringComparison.Ordinal))
            {
                try
                {
                    var raw = System.Security.Cryptography.ProtectedData.Unprotect(
                        Convert.FromBase64String(encPwd[6..]), null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                    autoLoginPassword = System.Text.Encoding.UTF8.GetString(raw);
                }
                catch { autoLoginPassword = ""; }
            }
            else autoLoginPassword = encPwd;
            var json = JsonConvert.SerializeObject(new { Username = autoLoginUsername, Password = autoLoginPassword });
            // Credentials travel as JSON embedded in a MessageReceived action string after the
            // "__CMD__AUTOLOGIN::" marker.
            await SendTo(client, NetworkMessage.Create(MessageType.MessageReceived, new { Action = $"__CMD__AUTOLOGIN::{json}" }));
        }

        // Step 7: If another client is already connected with the same computer number,
        // drop the old connection.
        var existingClient = _clients.Values
            .FirstOrDefault(c => c.Id != client.Id && c.ComputerNumber == computerNumber);

        // The older connection is told it was replaced, removed from _clients and its socket
        // closed; errors from Close are ignored.
        if (existingClient != null)
        {
            Log($"PC-{computerNumber:D2}: duplicate ID — new {client.IpAddress} replaces old {existingClient.IpAddress}");

            // Notify old client it has been replaced
            await SendTo(existingClient, NetworkMessage.Create(MessageType.ComputerLocked,
                new { reason = "replaced" }));

            // Force-disconnect old client
            _clients.TryRemove(existingClient.Id, out _);
            try { existingClient.TcpClient.Close(); } catch { }

            // Notify admins about the conflict
            List<ConnectedClient> dupAdmins;
            // The admin list is copied under _adminLock so the awaited sends below run without
            // holding the lock.
            lock (_adminLock) dupAdmins = new List<ConnectedClient>(_adminClients);
            foreach (var admin in dupAdmins)
                await SendTo(admin, NetworkMessage.Create(MessageType.DuplicateDeviceId,
                    new { message = $"⚠ Duplicate Device ID: {ResolveDeviceName(computerNumber)} claimed by {client.IpAddress} — old connection from {existingClient.IpAddress} was dropped." }));
        }

        // Step 8: Send plain-data messages
        await SendTo(client, NetworkMessage.Create(MessageType.AppCategoryList, _db.GetAppCategories()));

        var apps = _db.GetApps(enabledOnly: true);
        // ToDictionary throws on duplicate profile ids; an app whose profile id is not found keeps
        // AppSecurityProfile unset.
        var secProfileLookup = _db.GetSecurityProfiles().ToDictionary(p => p.Id);
        foreach (var app in apps)
            if (app.SecurityProfileId.HasValue && secProfileLookup.TryGetValue(app.SecurityProfileId.Value, out var secProf))
                app.AppSecurityProfile = secProf;
        await SendTo(client, NetworkMessage.Create(MessageType.AppList, apps));

        // Times use the round-trip "o" format; expiresAt is null when there is no license.
        await SendTo(client, NetworkMessage.Create(MessageType.TimeSync, new
        {
            serverTime = DateTime.Now.ToString("o"),
            serverTimezone = TimeZoneInfo.Local.Id,
            expiresAt = _license?.CurrentLicense?.ExpiresAtUtc.ToString("o"),
        }));

        // Collect employees that should be pushed to this client:
        //   • FullAccess employees.
        //   • Employees with the "client:secretpanel" permission sub-key — those who
        //     are explicitly allowed to open the secret panel.
        // Effective Permissions + IsFullAccess are resolved into the Employee object
        // before serialising.
        var clientEmployees = _db.GetEmployees().Where(e => e.IsActive).ToList();
        // Group permissions must be resolved first because the filter below reads Permissions and
        // IsFullAccess.
        foreach (var emp in clientEmployees) ResolveGroupPermissions(emp);
        // Only active employees with full access or the "client:secretpanel" key are sent, with an
        // empty Name replaced by the Username.
        var employeesToSend = clientEmployees.Where(e => e.IsFullAccess || PermissionKey.Has(e.Permissions, "client:secretpanel"))
            .Select(e => new { e.Username, Permissions = e.Permissions, IsFullAccess = e.IsFullAccess, Name = e.Name.Length > 0 ? e.Name : e.Username })
            .ToList();
        await SendTo(client, NetworkMessage.Create(MessageType.EmployeeHashList, employeesToSend));

        // Step 9: Background index sync and network info (non-critical)
        if (computer != null && !string.IsNullOrEmpty(client.IpAddress))
            _ = Task.Run(() => DetectAndSyncPcIndex(client));
        if (computer != null)
        {
            try
            {
                // A missing FirewallEnabled counts as off and a missing NetworkProfile as ""; the
                // database is written first, then the in-memory computer under the lock, and any
                // failure is swallowed.
                bool fwOn = hello.FirewallEnabled != null && (bool)hello.FirewallEnabled;
                string netId = hello.NetworkProfile != null ? (string)hello.NetworkProfile : "";
                _db.UpdateComputerNetworkStatus(computer.Id, fwOn, netId);
                lock (_computersLock) { computer.FirewallEnabled = fwOn; computer.NetworkProfile = netId; }
            } catch { }
            // Each network field defaults to "" when null, but a cast failure on one field
            // silently skips all assignments after it.
            try { lock (_computersLock) { computer.Hostname = (string)hello.Hostname ?? ""; computer.CurrentIp = (string)hello.CurrentIp ?? ""; computer.CurrentSubnet = (string)hello.CurrentSubnet ?? ""; computer.CurrentGateway = (string)hello.CurrentGateway ?? ""; computer.CurrentDns = (string)hello.CurrentDns ?? ""; computer.CurrentDns2 = (string)hello.CurrentDns2 ?? ""; computer.CurrentInterface = (string)hello.CurrentInterface ?? ""; } } catch { }
        }
        Log($"PC-{computerNumber:D2} connected from {client.IpAddress}");

        // Replay any offline sessions that ended while this client was disconnected
        if (hello.OfflineReports != null)
        {
            var offlineReports = (Newtonsoft.Json.Linq.JArray)hello.OfflineReports;
            foreach (var report in offlineReports)
            {
                // Missing report fields default to SessionId -1, zero offline seconds, no logout
                // and an end time of now; reports are processed one at a time in array order.
                int    sessionId      = report["SessionId"]      != null ? (int)report["SessionId"]!      : -1;
                int    offlineSeconds = report["OfflineSeconds"] != null ? (int)report["OfflineSeconds"]! : 0;
                bool   wasLogout      = report["WasLogout"]      != null && (bool)report["WasLogout"]!;
                DateTime endTime      = report["EndTime"]        != null ? (DateTime)report["EndTime"]! : DateTime.Now;
                await ProcessOfflineReport(client, sessionId, offlineSeconds, wasLogout, endTime);
            }
            // Notify client so it can clear its in-process accumulator
            if (offlineReports.Count > 0)
                await SendTo(client, NetworkMessage.Create(MessageType.OfflineReportAck, new { }));
        }

        // Resume active session
        bool resumedSessionSent = false;
        if (computer != null)
        {
            var resumedSession = _sessionService.GetActiveSession(computer.Id);
            if (resumedSession != null)
            {
                var s = resumedSession.Session;
                // Use wall-clock elapsed since server-side session start to compute remaining time
                int remainSeconds   = s.Type == SessionType.Postpaid
                    ? -1
                    : Math.Max(0, (int)(s.AllocatedMinutes * 60 - (DateTime.Now - resumedSession.TrueStart).TotalSeconds));

                var resumedMember = s.MemberId != null
                    ? _db.GetMemberById(s.MemberId.Value)
                    : null;
                // A guest is shown as "Guest" with an empty username and gets only the files
                // config sync; a session without a MemberId gets no file sync at all.
                bool resumedIsGuest = resumedMember?.IsGuest == true;

                string displayName = resumedIsGuest ? "Guest" : s.MemberName;

                // Sync member files before SessionStarted
                if (resumedMember != null && !resumedIsGuest)
                    await SyncPersonalFilesForMemberAsync(client, resumedMember.Username);
                else if (resumedIsGuest)
                    await SendPersonalFilesConfigSync(client);

                await SendTo(client, NetworkMessage.Create(MessageType.SessionStarted, new
                {
                    SessionId        = s.Id,
                    MemberId         = s.MemberId,
                    MemberName       = displayName,
                    MemberUsername    = resumedIsGuest ? "" : (resumedMember?.Username ?? ""),
                    RemainingSeconds  = remainSeconds,
                    Type              = s.Type.ToString(),
                    RatePerHour       = s.RatePerHour,
                    IsGuest           = resumedIsGuest,
                }));
                // SendLogoutButtonState is called without await.
                SendLogoutButtonState(computerNumber, s.MemberId);
                resumedSessionSent = true;
                Log($"PC-{computerNumber:D2}: resumed active session #{s.Id}");
            }
        }

        // WoL session: client booted while staff had a member selected. The device was held
        // InUse for it above, so only a session resumed on it stops the start.
        if (_pendingWolSessions.TryRemove(computerNumber, out var pending) && pending != null
            && computer != null && !resumedSessionSent)
        {
            var pricingProfile = _db.GetPricingProfileForDeviceType((int)computer.DeviceType);
            // The member session is started with an empty password and bypassPassword set, using
            // the device type's pricing profile.
            var (wolSession, _) = _sessionService.StartMemberSession(
                computer.Id, computer.Number,
                pending.Username, "", computer.RatePerHour,
                bypassPassword: true, deviceTypeInt: (int)computer.DeviceType,
                profile: pricingProfile);
            if (wolSession != null)
            {
                ApplySession(computer, wolSession);

                // Look up the member to include full info in SessionStarted
                var wolMember = _db.GetMemberByUsername(pending.Username);
                // The display name is FullName when it is non-empty, otherwise the pending
                // username.
                string wolDisplayName = wolMember?.FullName is { Length: > 0 }
                    ? wolMember.FullName
                    : pending.Username;

                if (wolMember != null && !wolMember.IsGuest)
                    await SyncPersonalFilesForMemberAsync(client, wolMember.Username);

                await SendTo(client, NetworkMessage.Create(MessageType.SessionStarted, new
                {
                    SessionId        = wolSession.Id,
                    MemberId         = wolMember?.Id,
                    MemberName       = wolDisplayName,
                    MemberUsername   = wolMember?.IsGuest == true ? "" : (wolMember?.Username ?? pending.Username),
                    RemainingSeconds = wolSession.TimeRemainingSeconds,
                    Type             = wolSession.Type.ToString(),
                    RatePerHour      = wolSession.RatePerHour,
                    LeaderboardOptOut = wolMember?.LeaderboardOptOut ?? false,
                    AccentColor      = wolMember?.AccentColor,
                    IsGuest          = wolMember?.IsGuest ?? false,
                }));
                resumedSessionSent = true;
                Log($"PC-{computerNumber:D2}: WoL auto-session started for member '{pending.Username}'");
                // Notify admins of the new session
                if (wolMember != null)
                    await BroadcastMemberUpdateAsync(wolMember.Id);
                await NotifyAdmins(computer.Number);
            }
            else ClearComputer(computer.Number);
        }

        // Send display mode settings to the remote client
        if (computer != null)
        {
            // Display mode is sent only when a device type definition matches and both width and
            // height are positive; RefreshRate is passed unchecked.
            var devType = _db.GetDeviceTypeDefinitions().Find(dt => (int)dt.DeviceTypeInt == (int)computer.DeviceType);
            if (devType != null && devType.ResolutionWidth > 0 && devType.ResolutionHeight > 0)
            {
                var dmSetting = System.Text.Json.JsonSerializer.Serialize(new
                {
                    width = devType.ResolutionWidth,
                    height = devType.ResolutionHeight,
                    refreshRate = devType.RefreshRate
                });
                await SendTo(client, NetworkMessage.Create(MessageType.MessageReceived,
                    new { Action = $"__CMD__DISPLAYMODE::{dmSetting}" }));
            }
        }

        // Notify client of current lock state
        if (computer != null && !resumedSessionSent)
        {
            // Lock reasons take priority in this order: out of order, Locked status, then reserved
            // while Free. Nothing is sent when a session was resumed or started.
            if (computer.IsOutOfOrder)
                await SendTo(client, NetworkMessage.Create(MessageType.ComputerLocked, new { reason = "outoforder" }));
            else if (computer.Status == ComputerStatus.Locked)
                await SendTo(client, NetworkMessage.Create(MessageType.ComputerLocked, new { reason = "locked" }));
            else if (computer.IsReserved && computer.Status == ComputerStatus.Free)
                await SendTo(client, NetworkMessage.Create(MessageType.ComputerLocked,
                    new { reason = "reserved" }));
        }

        // Push security profile
        if (computer != null)
        {
            // A missing profile falls back to SecurityProfile.AllOn, and a null SecurityOverride
            // is sent as true.
            var secProfile = _db.GetSecurityProfileForDeviceTypeInt((int)computer.DeviceType) ?? SecurityProfile.AllOn;
            var secOverride = computer.SecurityOverride ?? true;
            await SendTo(client, NetworkMessage.Create(MessageType.ApplySecurityProfile, new
            {
                Profile  = secProfile,
                Override = secOverride,
            }));
        }

        // Push client theme after security profile
        {
            // The theme is pushed to every accepted client, whether or not the computer lookup
            // above succeeded.
            var cfg = LoadClientTheme();
            await SendTo(client, NetworkMessage.Create(MessageType.ApplyClientTheme, cfg));
        }

        await SendTo(client, NetworkMessage.Create(MessageType.CurrencyUpdate, LoadCurrency()));
        await SendTo(client, NetworkMessage.Create(MessageType.LanguageUpdate, LoadLanguageClient()));
        await SendTo(client, NetworkMessage.Create(MessageType.CalendarUpdate, LoadCalendar()));

        // Push feature flags before news/leaderboard so the client gate has the
        // right state by the time it processes the data pushes that follow.
        var featureFlags = LoadClientFeatureFlags();
        await SendTo(client, NetworkMessage.Create(MessageType.ClientFeatureFlagsUpdate, featureFlags));

        // Initial news + leaderboard data so the client has something to render immediately.
        // Gated by their respective feature flags.
        if (featureFlags.EnableNews)
            await SendTo(client, NetworkMessage.Create(MessageType.NewsList, _db.GetNewsItems(activeOnly: true, limit: 5)));
        if (featureFlags.EnableLeaderboard)
            await SendTo(client, NetworkMessage.Create(MessageType.LeaderboardData, GetLeaderboardPayload(LeaderboardPeriod.Weekly, GetDefaultLeaderboardGameId())));

        // Admins are notified after all pushes, so their view reflects the status and session
        // decided above.
        await NotifyAdmins(computerNumber);
    }
}
