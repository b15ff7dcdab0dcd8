/*
 * Handles a PC's report about time it spent offline, and keeps a per-PC countdown that the server
 * runs while the PC is on a session it started itself. A report first stops that countdown. If the
 * report says the user logged out, the report then closes the PC's active session. If no active
 * session exists, it writes a finished historical session instead. In either case the computer is
 * cleared and the admins are told. The countdown is a one-second timer stored per computer id. It
 * updates TimeRemainingSeconds, refreshes the admins every fifth tick, and at zero clears the PC
 * and sends it SessionStopped.
 */
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleOfflineSessionReport(ConnectedClient client, NetworkMessage msg)
    {
        // Stop the countdown timer, we have the real report now
        StopOfflineCountdown(client.ComputerId);

        // The payload is read as dynamic, so missing fields fall back to defaults: session id -1,
        // zero seconds, not a logout, and an end time of now.
        var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        int sessionId = data.SessionId != null ? (int)data.SessionId : -1;
        int offlineSecs = data.OfflineSeconds != null ? (int)data.OfflineSeconds : 0;
        bool wasLogout = data.WasLogout != null && (bool)data.WasLogout;
        DateTime endTime = data.EndTime != null
            ? (DateTime)data.EndTime
            : DateTime.Now;

        // The order is: record the outcome, refresh the admin panels, then acknowledge to the PC.
        await ProcessOfflineReport(client, sessionId, offlineSecs, wasLogout, endTime);
        await NotifyAdmins(client.ComputerNumber);
        await SendTo(client, NetworkMessage.Create(MessageType.OfflineReportAck, new EmptyMessage()));
    }

    private async Task ProcessOfflineReport(
        ConnectedClient client, int sessionId,
        int offlineSecs, bool wasLogout, DateTime endTime)
    {
        Log($"PC-{client.ComputerNumber:D2} offline report: sessionId={sessionId} secs={offlineSecs} logout={wasLogout}");

        // The countdown was already stopped by the caller, so a report that is not a logout
        // changes nothing but the log.
        if (!wasLogout)
        {
            // Unexpected disconnect (reboot), nothing to close here
                return;
        }

        // Client ended session properly (logout)
        var session = _sessionService.GetActiveSession(client.ComputerId);
        if (session is not null)
        {
            // The computer is cleared only when StopSession returns an ended session.
            var ended = _sessionService.StopSession(client.ComputerId, endTime);
            if (ended is not null)
            {
                // Force DB status back to free immediately
                lock (_computersLock)
                {
                    var comp = Find(client.ComputerNumber);
                    if (comp is not null) ClearComputer(comp);
                }
                await NotifyAdminsSessionEnded(client.ComputerNumber, ended);
            }
        }
        else
        {
            // No DB session found (server restarted), create historical session
            if (offlineSecs <= 0) offlineSecs = 60; // minimum 1 min

            Computer? comp;
            // The lock covers only the lookup, and comp is used outside it from here on.
            lock (_computersLock) comp = Find(client.ComputerNumber);
            if (comp is null) return;

            var member = _db.GetOrCreateGuestMember(client.ComputerNumber, ComputerNameByNumber(client.ComputerNumber));

            // Integer division truncates, so 150 seconds becomes 2 minutes. The cost below still
            // uses all 150 seconds: at a rate of 30 that gives 150*30/3600 = 1.25.
            int usedMinutes = offlineSecs / 60;
            decimal rate = comp.RatePerHour;
            decimal cost = (decimal)offlineSecs * rate / 3600;
            // The start time is worked backwards from the reported end, so the record spans
            // exactly offlineSecs.
            DateTime startTime = endTime.AddSeconds(-offlineSecs);

            var histSession = new Session
            {
                ComputerId = comp.Id,
                ComputerNumber = comp.Number,
                MemberId = member.Id,
                MemberName = member.Username,
                Type = SessionType.Postpaid,
                StartTime = startTime,
                RatePerHour = rate,
                AllocatedMinutes = 0,
            };
            // The id returned here is needed before the member link and EndSession calls below.
            histSession.Id = _db.CreateSession(histSession);
            _db.LinkSessionToUserSession(histSession.Id, member.Id);
            _db.EndSession(histSession.Id, usedMinutes, cost, 0, null, 0, endTime, 0, cost, null);
            histSession.EndTime = endTime;
            histSession.UsedMinutes = usedMinutes;
            histSession.TotalCost = cost;
            histSession.ProductsCost = 0;

            Log($"PC-{client.ComputerNumber:D2}: created offline session record #{histSession.Id} ({usedMinutes}min, {cost}T)");
            lock (_computersLock) { if (comp is not null) ClearComputer(comp); }
            await NotifyAdminsSessionEnded(client.ComputerNumber, histSession);
        }
    }

    private async Task HandleSafeShutdown(ConnectedClient client)
    {
        Log($"PC-{client.ComputerNumber:D2}: safe shutdown initiated");

        // Notify all connected admin panels
        List<ConnectedClient> admins;
        // The admin list is copied under the lock because the sends are awaited, and await is not
        // allowed inside a lock.
        lock (_adminLock) admins = new List<ConnectedClient>(_adminClients);

        foreach (var admin in admins)
        {
            await SendTo(admin, NetworkMessage.Create(MessageType.SafeShutdown,
                new ValueMessage<int>(client.ComputerNumber)));
        }
    }

    // Offline countdown timer

    private void StartOfflineCountdown(int computerId, int computerNumber, int secondsRemaining)
    {
        // Cancel any existing countdown for this PC
        StopOfflineCountdown(computerId);

        if (secondsRemaining <= 0) return;

        // Single-element arrays let the timer callback change the counts in place with
        // Interlocked.
        int[] rem = [secondsRemaining];
        int[] tick = [0]; // counts every second, used for periodic NotifyAdmins

        // The first tick fires after one second. Because r is decremented first, a start of 3
        // gives 2, 1, then 0, so the timer expires after 3 seconds.
        var timer = new System.Threading.Timer(_ =>
        {
            int r = System.Threading.Interlocked.Decrement(ref rem[0]);
            int t = System.Threading.Interlocked.Increment(ref tick[0]);

            lock (_computersLock)
            {
                var comp = FindById(computerId);
                // The countdown mirrors a session the PC started on its own; it stops once the PC
                // is no longer in use, e.g. cleared by staff.
                if (comp is null || comp.Status != ComputerStatus.InUse)
                {
                    // The timer stops itself here, without clearing the computer, when the PC is
                    // gone or is no longer InUse.
                    StopOfflineCountdown(computerId);
                    return;
                }
                comp.TimeRemainingSeconds = r;
            }

            // Push live time to admin panels every 5 seconds (not every second to avoid spam)
            if (t % 5 == 0) _ = NotifyAdmins(computerNumber);

            // Ticks after zero are not expected, because the timer is removed and disposed right
            // away.
            if (r <= 0)
            {
                StopOfflineCountdown(computerId);

                // Clear the computer in DB
                lock (_computersLock)
                {
                    var comp = FindById(computerId);
                    if (comp is not null) ClearComputer(comp);
                }

                // Send SessionStopped to the PC and refresh admin panels
                SendToPCById(computerId,
                    NetworkMessage.Create(MessageType.SessionStopped, new EmptyMessage()));
                _ = NotifyAdmins(computerNumber);

                Log($"PC-{computerNumber:D2}: offline prepaid session expired");
            }
        }, null, 1000, 1000);

        // The timer is stored only after it is created, so StopOfflineCountdown can find it and
        // dispose it later.
        _offlineTimers[computerId] = timer;
    }

    private void StopOfflineCountdown(int computerId)
    {
        // TryRemove makes sure that only the caller who removes the entry disposes the timer.
        if (_offlineTimers.TryRemove(computerId, out var timer))
            timer.Dispose();
    }
}
