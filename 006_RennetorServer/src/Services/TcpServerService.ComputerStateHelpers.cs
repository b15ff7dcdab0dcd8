/*
 * Helpers for the TCP server's station state and messaging. They relay remote-support replies and
 * booking and shutdown notices to admins. They tear down a connection's sessions, uploads and
 * station state when it drops, and they apply or clear sessions on the shared Computer list. They
 * also reload disabled flags, device types and rates from the database. Reads and writes of the
 * Computer list are done under _computersLock. Admin broadcasts first copy _adminClients under
 * _adminLock and then await each send outside the lock, so a slow admin never blocks registration.
 * Every outgoing frame goes through SendTo, which serialises writes per connection.
 */
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Serilog;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;

namespace Rennetor.Server.Services;

/// <summary>
/// TCP server that handles client and admin connections, commands,
/// and state synchronization.
/// </summary>
public partial class TcpServerService
{
    /// <summary>
    /// Forwards a PC's file-transfer reply to the admin recorded as that PC's watcher, and drops it
    /// if no admin is watching. The ComputerNumber sent on is taken from the sending connection,
    /// not from the payload.
    /// </summary>
    private async Task HandleFileTransferResponseRelay(ConnectedClient client, NetworkMessage msg)
    {
        if (!_fileTransferWatchers.TryGetValue(client.ComputerNumber, out var admin))
            return;
        // The payload is read as untyped JSON, so RequestId, Op and Payload are pulled out by name
        // and cast to string before being rewrapped.
        dynamic json = JsonConvert.DeserializeObject<object>(msg.Payload)!;
        await SendTo(admin, NetworkMessage.Create(MessageType.FileTransferResponse,
            new
            {
                ComputerNumber = client.ComputerNumber,
                RequestId = (string)json.RequestId,
                Op = (string)json.Op,
                Payload = (string)json.Payload
            }));
    }

    /// <summary>
    /// Every connected admin is told, with no IsAdminAllowed filter, unlike NotifyAdmins. The log
    /// line is written only after all sends have been awaited.
    /// </summary>
    public async void NotifySafeShutdown(int computerNumber)
    {
        List<ConnectedClient> admins;
        lock (_adminLock)
            admins = new List<ConnectedClient>(_adminClients);
        foreach (var admin in admins)
            await SendTo(admin, NetworkMessage.Create(MessageType.SafeShutdown,
                new { ComputerNumber = computerNumber }));
        Log($"PC-{computerNumber:D2}: safe shutdown (auto-shutdown)");
    }

    public async void SendBookingWarningToClient(int computerNumber, Booking booking,
        bool isInProgress = false)
    {
        // Whole minutes until the booking starts, truncated by the int cast. For example, a start
        // at 14:30 checked at 14:12:30 gives 17.5, which becomes 17. A booking already under way
        // gives a negative number.
        int remaining = (int)(booking.StartTime - DateTime.Now).TotalMinutes;
        // SendToPC is not awaited and does nothing if no client connection has this station
        // number.
        SendToPC(computerNumber, NetworkMessage.Create(MessageType.BookingWarning,
            new
            {
                booking.CustomerName,
                booking.StartTime,
                booking.EndTime,
                RemainingMinutes = remaining,
                IsInProgress = isInProgress
            }));
        await Task.CompletedTask;
    }

    /// <summary>
    /// Sends the whole Booking object to every admin, then logs the customer, station and start
    /// time.
    /// </summary>
    public async void NotifyAdminsBookingReminder(Booking booking)
    {
        List<ConnectedClient> admins;
        lock (_adminLock)
            admins = new List<ConnectedClient>(_adminClients);
        foreach (var admin in admins)
            await SendTo(admin, NetworkMessage.Create(MessageType.BookingReminder, booking));
        Log($"Booking reminder: {booking.CustomerName} - " +
            $"PC-{booking.ComputerNumber:D2} at {booking.StartTime:HH:mm}");
    }

    /// <summary>
    /// Cleans up after any connection, client or admin: registries, remote-support sessions,
    /// partial uploads and, for the last client of a station, the station's state.
    /// </summary>
    private void HandleDisconnect(ConnectedClient client)
    {
        _clients.TryRemove(client.Id, out _);
        lock (_adminLock)
            _adminClients.RemoveAll(a => a.Id == client.Id);

        // For each voice session this connection owned, the PC is told to stop, but only if this
        // call's TryRemove actually removed the entry. A session that another thread has already
        // ended is not told twice.
        foreach (var kvp in _voiceWatchers)
        {
            if (kvp.Value.Id == client.Id && _voiceWatchers.TryRemove(kvp.Key, out _))
                SendToPC(kvp.Key, NetworkMessage.Create(MessageType.StopVoiceChat, new { }));
        }
        // Screen share and file transfer end the same way when the admin who asked leaves.
        foreach (var kvp in _screenShareWatchers)
            if (kvp.Value.Id == client.Id && _screenShareWatchers.TryRemove(kvp.Key, out _))
                SendToPC(kvp.Key, NetworkMessage.Create(MessageType.StopScreenShare, new { }));
        // A file-transfer session also drops its token, so that PC's stale token is no longer
        // kept.
        foreach (var kvp in _fileTransferWatchers)
            if (kvp.Value.Id == client.Id && _fileTransferWatchers.TryRemove(kvp.Key, out _))
            {
                _fileTransferTokens.TryRemove(kvp.Key, out _);
                SendToPC(kvp.Key, NetworkMessage.Create(MessageType.StopFileTransferSession, new { }));
            }

        // Half-written uploads are closed and their files deleted. Each step has its own try so
        // that one failure does not stop the rest of the cleanup.
        foreach (var (_, upload) in client.PufUploadStreams)
        {
            try { upload.FileStream.Dispose(); } catch { }
            try { File.Delete(upload.RelativePath); } catch { }
        }
        client.PufUploadStreams.Clear();
        // Wakes any code awaiting a sync-complete signal from this connection with a false result,
        // so it does not wait forever.
        client.PendingPufSyncCompleteTcs?.TrySetResult(false);

        if (client.ClientType == "client" && client.ComputerNumber > 0)
        {
            // A reconnecting PC can register its new connection before the old one is dropped. In
            // that case another client with the same number still exists, and the station state is
            // left alone.
            bool noOtherClient = !_clients.Values.Any(c =>
                c.ClientType == "client" && c.ComputerNumber == client.ComputerNumber &&
                c.Id != client.Id);
            if (noOtherClient)
            {
                StopOfflineCountdown(client.ComputerId);
                // The PC's remote-support sessions end with it; the admin in a voice call is told.
                _screenShareWatchers.TryRemove(client.ComputerNumber, out _);
                _fileTransferWatchers.TryRemove(client.ComputerNumber, out _);
                _fileTransferTokens.TryRemove(client.ComputerNumber, out _);
                // Unlike the screen-share and file-transfer entries, a voice session also has its
                // admin told that the call ended.
                if (_voiceWatchers.TryRemove(client.ComputerNumber, out var voiceAdmin))
                    _ = SendTo(voiceAdmin, NetworkMessage.Create(MessageType.StopVoiceChat, new { }));

                lock (_computersLock)
                {
                    var c = Find(client.ComputerNumber);
                    // Only stations whose device type runs the client software are marked
                    // disconnected. Stations without a client keep their connected flag.
                    if (c != null && _db.GetHasClientForDeviceTypeId((int)c.DeviceType))
                    {
                        c.IsConnected = false;
                        c.IsAdminMode = false;
                        // A station in a session keeps its status so the session survives a
                        // reconnect; only idle stations fall back to Offline.
                        if (c.Status == ComputerStatus.Free || c.Status == ComputerStatus.Offline)
                            c.Status = ComputerStatus.Offline;
                    }
                }

                // Admins are notified without waiting. The update goes out after the lock is
                // released because NotifyAdmins takes _computersLock itself.
                _ = NotifyAdmins(client.ComputerNumber);
                Log($"PC-{client.ComputerNumber:D2} disconnected");
            }
            else
            {
                Log($"PC-{client.ComputerNumber:D2} old connection dropped, new connection active");
            }
        }
        else if (client.ClientType == "admin" && client.Employee != null)
        {
            Log($"Admin '{client.Employee.Username}' disconnected");
        }
    }

    /// <summary>
    /// Checks whether a station can start a session and returns either the station or the first
    /// reason it cannot. The checks run in a fixed order, so a station that is both disabled and
    /// disconnected reports "Device is disabled.".
    /// </summary>
    private (Computer? comp, string? error) GetFreeConnected(int number)
    {
        lock (_computersLock)
        {
            var c = Find(number);
            if (c == null) return (null, "Device not found.");
            if (c.IsDisabled) return (null, "Device is disabled.");
            if (c.IsReserved) return (null, "Device is reserved.");
            if (c.IsOutOfOrder) return (null, "Device is out of order.");
            if (!c.IsConnected) return (null, "Device is not connected.");
            if (c.Status != ComputerStatus.Free) return (null, "Device is not free.");
            return (c, null);
        }
    }

    /// <summary>
    /// Marks the station InUse and copies the session's member, time and player count onto it. It
    /// clears IdleSince, since the station is no longer idle.
    /// </summary>
    private void ApplySession(Computer c, Session s)
    {
        lock (_computersLock)
        {
            c.Status = ComputerStatus.InUse;
            c.ActiveSessionId = s.Id;
            c.ActiveMemberId = s.MemberId;
            // The username is preferred, with MemberName used only when the username is null or
            // empty.
            c.ActiveMemberName = !string.IsNullOrEmpty(s.MemberUsername) ? s.MemberUsername : s.MemberName;
            c.TimeRemainingSeconds = s.TimeRemainingSeconds;
            c.SessionStartTime = s.StartTime;
            c.ActiveSessionPlayerCount = s.PlayerCount;
            c.IdleSince = null;
        }
        // Sent after the lock is released. ShouldHideLogout takes _computersLock itself and may
        // query the database.
        SendLogoutButtonState(c.Number, s.MemberId);
    }

    /// <summary>
    /// Looks the station up and resets it under _computersLock. Unknown numbers are ignored.
    /// </summary>
    private void ClearComputer(int number)
    {
        lock (_computersLock)
        {
            var c = Find(number);
            if (c != null) ClearComputer(c);
        }
    }

    /// <summary>
    /// Takes no lock of its own, so callers must already hold _computersLock, as the int overload
    /// does.
    /// </summary>
    private void ClearComputer(Computer c)
    {
        bool hasClient = _db.GetHasClientForDeviceTypeId((int)c.DeviceType);
        // A station with client software that is not connected becomes Offline. Every other
        // station becomes Free. For example, a console type without a client always ends up Free.
        c.Status = hasClient && !c.IsConnected ? ComputerStatus.Offline : ComputerStatus.Free;
        c.ActiveSessionId = null;
        c.ActiveMemberId = null;
        c.ActiveMemberName = "";
        c.TimeRemainingSeconds = 0;
        c.SessionStartTime = null;
        c.ActiveSessionPlayerCount = 0;
        c.RunningApps = "";
        c.LogoutDisallowed = false;
        // The idle timer restarts only for a station that became Free.
        if (c.Status == ComputerStatus.Free)
            c.IdleSince = DateTime.Now;
    }

    /// <summary>
    /// The logout button is hidden if the station's own LogoutDisallowed flag is set. Otherwise the
    /// member's user group decides.
    /// </summary>
    private bool ShouldHideLogout(int computerNumber, int? memberId)
    {
        Computer? c;
        lock (_computersLock)
            c = Find(computerNumber);
        if (c?.LogoutDisallowed == true) return true;
        return GroupHidesLogout(memberId);
    }

    private bool GroupHidesLogout(int? memberId)
    {
        // No member, an unknown member id, or a group that cannot be found all result in the
        // button being shown.
        if (memberId is not int mid) return false;
        var member = _db.GetMemberById(mid);
        if (member == null) return false;
        var group = _db.GetUserGroups().FirstOrDefault(g => g.Id == member.UserGroupId);
        return group?.HideLogoutButton ?? false;
    }

    /// <summary>
    /// Pushes the current hide or show decision for the logout button to the station's client.
    /// </summary>
    private void SendLogoutButtonState(int computerNumber, int? memberId)
    {
        SendToPC(computerNumber, NetworkMessage.Create(MessageType.LogoutButtonUpdate,
            new { HideLogout = ShouldHideLogout(computerNumber, memberId) }));
    }

    // -- MANAGEMENT --

    private void SendToPC(int number, NetworkMessage msg)
    {
        // Only the first client connection found with this number receives the message, and the
        // message is dropped if there is none. The send is fire-and-forget.
        var client = _clients.Values.FirstOrDefault(x =>
            x.ClientType == "client" && x.ComputerNumber == number);
        if (client != null) _ = SendTo(client, msg);
    }

    /// <summary>
    /// Same as SendToPC, but matches by database id instead of station number.
    /// </summary>
    private void SendToPCById(int computerId, NetworkMessage msg)
    {
        var client = _clients.Values.FirstOrDefault(x =>
            x.ClientType == "client" && x.ComputerId == computerId);
        if (client != null) _ = SendTo(client, msg);
    }

    /// <summary>
    /// Reads the shared list without locking, so callers must hold _computersLock.
    /// AddComputerToInternalList keeps station numbers unique, so at most one station matches.
    /// </summary>
    private Computer? Find(int number) => _computers.Find(c => c.Number == number);

    private Computer? FindById(int id) => _computers.Find(c => c.Id == id);

    private string ResolveDeviceName(int computerNumber)
    {
        Computer? c;
        lock (_computersLock)
            c = Find(computerNumber);
        // Falls back to a label padded to two digits: station 7 gives "PC-07" and station 123
        // gives "PC-123".
        return string.IsNullOrEmpty(c?.Name) ? $"PC-{computerNumber:D2}" : c.Name;
    }

    // -- NOTIFY ADMINS --

    private async Task NotifyAdmins(int computerNumber)
    {
        // Raises ComputerStatusChanged with the live Computer object, then sends its state only to
        // the admins that IsAdminAllowed permits for this station. A station number that is not in
        // the list does nothing.
        Computer? computer;
        lock (_computersLock)
            computer = Find(computerNumber);
        if (computer == null) return;
        ComputerStatusChanged?.Invoke(computer);

        List<ConnectedClient> admins;
        lock (_adminLock)
            admins = new List<ConnectedClient>(_adminClients);

        foreach (var admin in admins.Where(a => IsAdminAllowed(a, computerNumber)))
            await SendTo(admin, NetworkMessage.Create(MessageType.ComputerStatusChanged, computer));
    }

    /// <summary>
    /// Tells the admins permitted for this station that a session ended. MemberName is the
    /// member's username, as the Admin's member list matches it; ended may be null.
    /// </summary>
    private async Task NotifyAdminsSessionEnded(int computerNumber, Session? ended)
    {
        // Every way a session ends passes here: a client update deferred during it goes out now.
        MaybeTriggerDeferredClientUpdate(computerNumber);
        // The member is looked up again, so the balance sent reflects what the database holds
        // after the session ended. Missing values are sent as 0 or null.
        var member = ended?.MemberId is int memberId ? _db.GetMemberById(memberId) : null;
        var notice = NetworkMessage.Create(MessageType.SessionEndedNotify, new
        {
            SessionId = ended?.Id ?? 0,
            ComputerNumber = computerNumber,
            MemberName = member?.Username,
            SessionCost = ended?.TotalCost ?? 0m,
            MemberBalance = member?.Balance ?? 0m,
            MemberMaxDebt = member?.MaxDebt ?? 0m
        });

        // The notice is built once and the same message is sent to every permitted admin.
        List<ConnectedClient> admins;
        lock (_adminLock)
            admins = new List<ConnectedClient>(_adminClients);
        foreach (var admin in admins.Where(a => IsAdminAllowed(a, computerNumber)))
            await SendTo(admin, notice);
    }

    // -- SEND HELPERS --

    private async Task SendTo(ConnectedClient client, NetworkMessage msg)
    {
        // Each connection has its own SendLock, so concurrent senders cannot interleave frames on
        // one stream. A send to one connection never waits on another connection.
        await client.SendLock.WaitAsync();
        try
        {
            // Write errors are swallowed, so callers never see an exception from a dead socket.
            // The disconnect path does the cleanup instead.
            await NetworkHelper.SendMessageAsync(client.Stream, msg);
        }
        catch
        {
            // Silently ignore send failures
        }
        finally
        {
            // Released in finally so a failed write cannot leave the connection's lock held.
            client.SendLock.Release();
        }
    }

    private Task SendOk(ConnectedClient c, string msg) =>
        SendTo(c, NetworkMessage.Create(MessageType.Success, new { Message = msg }));

    private Task SendError(ConnectedClient c, string msg) =>
        SendTo(c, NetworkMessage.Create(MessageType.Error, new { Message = msg }));

    /// <summary>
    /// Returns a new list, so callers can enumerate it without holding the lock. The Computer
    /// objects inside are still the shared instances.
    /// </summary>
    public List<Computer> GetComputerSnapshot()
    {
        lock (_computersLock)
            return new List<Computer>(_computers);
    }

    public void ClearComputerIdleSince(int computerNumber)
    {
        lock (_computersLock)
        {
            var c = Find(computerNumber);
            if (c != null) c.IdleSince = null;
        }
    }

    /// <summary>
    /// Sends the full station list to each connected admin in turn, awaiting each send.
    /// </summary>
    public async Task BroadcastComputerListAsync()
    {
        List<ConnectedClient> admins;
        lock (_adminLock)
            admins = new List<ConnectedClient>(_adminClients);
        foreach (var admin in admins)
            await SendComputerList(admin);
    }

    /// <summary>
    /// A station whose number is already in the list is ignored, which keeps Find unambiguous.
    /// </summary>
    public void AddComputerToInternalList(Computer computer)
    {
        lock (_computersLock)
        {
            if (_computers.All(c => c.Number != computer.Number))
                _computers.Add(computer);
        }
    }

    public void RemoveComputerFromInternalList(int computerNumber)
    {
        lock (_computersLock)
        {
            var c = Find(computerNumber);
            if (c != null) _computers.Remove(c);
        }
    }

    /// <summary>
    /// Applies new disabled flags and pushes the result to stations and admins. Transitions are
    /// collected in a first pass under the lock, and messages go out afterwards.
    /// </summary>
    public void RefreshComputerDisabledStates(IEnumerable<(int computerNumber, bool isDisabled)> changes)
    {
        var nowDisabled = new List<int>();
        var nowEnabled = new List<int>();
        foreach (var (num, disabled) in changes)
        {
            bool wasDisabled;
            lock (_computersLock)
            {
                var c = Find(num);
                if (c == null) continue;
                wasDisabled = c.IsDisabled;
                c.IsDisabled = disabled;
            }
            // nowDisabled receives stations whose flag went from true to false, and nowEnabled
            // receives those that went from false to true. Stations whose flag did not change land
            // in neither list.
            if (!disabled & wasDisabled) nowDisabled.Add(num);
            else if (disabled && !wasDisabled) nowEnabled.Add(num);
        }

        // Stations in nowDisabled are made Free and start idling if connected and Offline, and
        // each of their client connections is sent ComputerUnlocked.
        foreach (var num in nowDisabled)
        {
            lock (_computersLock)
            {
                var c = Find(num);
                if (c != null && c.IsConnected &&
                    (c.Status == ComputerStatus.Offline || c.Status == ComputerStatus.Offline))
                {
                    c.Status = ComputerStatus.Free;
                    c.IdleSince = DateTime.Now;
                }
            }
            foreach (var cl in _clients.Values.Where(c => c.ClientType == "client" && c.ComputerNumber == num).ToList())
                _ = SendTo(cl, NetworkMessage.Create(MessageType.ComputerUnlocked, new { }));
        }

        // Stations in nowEnabled are sent ComputerLocked with status "disabled" on every client
        // connection.
        foreach (var num in nowEnabled)
        {
            lock (_computersLock)
            {
                var c = Find(num);
                // Only an idle connected station is switched to Offline; a running session keeps
                // its status.
                if (c != null && c.IsConnected && c.Status == ComputerStatus.Free)
                    c.Status = ComputerStatus.Offline;
            }
            foreach (var cl in _clients.Values.Where(c => c.ClientType == "client" && c.ComputerNumber == num).ToList())
                _ = SendTo(cl, NetworkMessage.Create(MessageType.ComputerLocked, new { Status = "disabled" }));
        }

        // All stations are re-announced to admins, not only those whose flag changed.
        foreach (var computer in GetComputerSnapshot())
            _ = NotifyAdmins(computer.Number);
    }

    /// <summary>
    /// Applies device type changes. The third tuple value is stored as HasClient, and the station's
    /// rate is reloaded from the database inside the lock.
    /// </summary>
    public void RefreshComputerDeviceTypes(IEnumerable<(int computerNumber, DeviceType deviceType, bool hasClient)> changes)
    {
        foreach (var (number, newType, isHeadless) in changes)
        {
            lock (_computersLock)
            {
                var c = Find(number);
                if (c == null) continue;
                c.DeviceType = newType;
                c.HasClient = isHeadless;
                var freshRow = _db.GetComputers().Find(fc => fc.Number == number);
                if (freshRow != null)
                    c.RatePerHour = freshRow.RatePerHour;
                // A station without client software is treated as always connected. Offline
                // becomes Free, and its member and session fields are cleared.
                if (!isHeadless)
                {
                    c.IsConnected = true;
                    if (c.Status == ComputerStatus.Offline)
                        c.Status = ComputerStatus.Free;
                    c.ActiveMemberName = "";
                    c.ActiveSessionId = null;
                    c.ActiveMemberId = null;
                }
                else if (c.IsConnected && c.ActiveSessionId == null
                         && c.Status == ComputerStatus.Free
                         && !_clients.Values.Any(cl => cl.ClientType == "client" && cl.ComputerNumber == c.Number))
                {
                    c.IsConnected = false;
                    c.Status = ComputerStatus.Offline;
                }
            }
            _ = NotifyAdmins(number);
        }
    }

    /// <summary>
    /// Reloads player limits, type name, client flag, hourly rate and extra-player rate for every
    /// station.
    /// </summary>
    public void RefreshComputerRates()
    {
        var deviceTypes = _db.GetDeviceTypeDefinitions();
        var dbComputers = _db.GetComputers();
        // The pricing profile is fetched once per distinct device type before the lock is taken,
        // so the lock is not held during these queries.
        var profileByDevice = deviceTypes
            .Select(d => d.DeviceTypeInt).Distinct()
            .ToDictionary(dt => dt, dt => _db.GetPricingProfileForDeviceType(dt));
        lock (_computersLock)
        {
            foreach (var c in _computers)
            {
                var def = deviceTypes.Find(d => d.DeviceTypeInt == (int)c.DeviceType);
                // A station whose device type has no definition keeps its current limits, name and
                // client flag.
                if (def != null)
                {
                    c.MinPlayers = def.MinPlayers;
                    c.MaxPlayers = def.MaxPlayers;
                    c.DeviceTypeName = def.Name;
                    c.HasClient = def.HasClient;
                }
                var freshRow = dbComputers.Find(fc => fc.Id == c.Id);
                if (freshRow != null) c.RatePerHour = freshRow.RatePerHour;
                // With no profile, TryGetValue leaves profile null and the extra-player rate
                // becomes 0.
                profileByDevice.TryGetValue((int)c.DeviceType, out var profile);
                c.ExtraPlayerCostPerHour = profile?.ExtraPlayerRatePerHour ?? 0m;
            }
        }
        foreach (var cc in GetComputerSnapshot())
            _ = NotifyAdmins(cc.Number);
    }

    /// <summary>
    /// Writes a non-financial activity log row with the employee and member names looked up from
    /// their ids. A null memberId stores an empty username.
    /// </summary>
    private void LogActivity(int? empId, string action, string details,
        int computerNumber, int? memberId, string ip,
        LogType logType = LogType.System)
    {
        // Any exception from the lookups or the insert is swallowed, so the caller's action is
        // never interrupted by logging.
        try
        {
            var empName = ResolveEmployeeName(empId);
            var memberUsername = memberId.HasValue ? ResolveMemberUsername(memberId.Value) : "";
            _db.AddLog(new ActivityLog
            {
                EmployeeId = empId,
                EmployeeName = empName,
                MemberId = memberId,
                MemberUsername = memberUsername,
                ComputerNumber = computerNumber,
                IpAddress = ip,
                LogType = logType,
                Action = action,
                Details = details,
                IsFinancial = false,
                IsPaid = true
            });
        }
        catch { /* log fail shouldn't crash server */ }
    }
}
