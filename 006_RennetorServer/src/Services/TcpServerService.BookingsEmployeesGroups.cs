/*
 * Serves admin requests for booking status, deletion and logs, employee and user-group upkeep,
 * traffic, activity and financial reports, settings, and client update checks. Each handler reads
 * fields from the message payload, either as a dynamic JSON object or through GetPayload as a
 * typed model, calls the database layer, and answers the sender with an OK, an error or a typed
 * message. Handlers that change employees or user groups then call a list broadcast to admins
 * without awaiting it. Update checks and PrewarmUpdateChecksums share ResolveUpdatePath, and
 * deferred client updates are recorded in a shared map keyed by computer number.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    /// <summary>
    /// Only a cancellation is checked for an existing booking and against the mutation policy at
    /// the current local time; any other status goes straight to UpdateBookingStatus. The log entry
    /// takes the employee username, or an empty string without one: a cancel by user ops logs
    /// "cancelled" with "Cancelled by ops".
    /// </summary>
    private async Task HandleBookingStatus(ConnectedClient admin, NetworkMessage msg, BookingStatus status)
    {
        dynamic payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int bookingId   = (int)payload.BookingId!;

        if (status == BookingStatus.Cancelled)
        {
            // activeOnly false lets the lookup also find bookings that are no longer active.
            var existingBooking = _db.GetBookings(activeOnly: false)
                .FirstOrDefault(b => b.Id == bookingId);
            if (existingBooking == null)
            {
                await SendError(admin, "Booking not found");
                return;
            }
            if (!BookingMutationPolicy.IsAllowed(BookingMutationAction.Cancel, existingBooking.StartTime, DateTime.Now))
            {
                await SendError(admin, BookingMutationPolicy.RestrictionMessageFor(BookingMutationAction.Cancel));
                return;
            }
        }

        // The status is written before the log entry, and only after a cancellation has passed
        // both checks.
        _db.UpdateBookingStatus(bookingId, status);

        var action = admin.Employee?.Username ?? "";
        _db.AddBookingLog(bookingId, action, status.ToString().ToLower(),
            $"{status} by {action}", null);

        await SendOk(admin, "Booking status updated");
    }

    private async Task HandleDeleteBooking(ConnectedClient admin, NetworkMessage msg)
    {
        // Nothing is parsed or deleted unless the permission check passes.
        if (!await CheckAdminPermission(admin, "admin:deletebooking"))
            return;

        dynamic payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        _db.DeleteBooking((int)payload.BookingId!);
        await SendOk(admin, "Booking deleted");
    }

    private async Task HandleGetBookingLogs(ConnectedClient admin, NetworkMessage msg)
    {
        dynamic payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int bookingId = (int)payload.BookingId!;
        var logs = _db.GetBookingLogs(bookingId);
        await SendTo(admin, NetworkMessage.Create(MessageType.BookingLogList, logs));
    }

    private async Task HandleAddEmployee(ConnectedClient admin, NetworkMessage msg)
    {
        // The payload is read twice: as dynamic JSON for Password and as a typed Employee for the
        // rest.
        dynamic payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        var    emp      = msg.GetPayload<Employee>()!;
        string? pwd     = (string?)payload.Password;
        // A null or empty password is rejected before any database call.
        if (string.IsNullOrEmpty(pwd)) { await SendError(admin, "Password is required"); return; }

        try
        {
            // Any exception from the insert is sent back as its message text, and the list
            // broadcast runs only after a successful insert.
            int empId = _db.AddEmployee(emp, pwd);
            await SendOk(admin, $"Employee '{emp.Username}' added (ID:{empId})");
            BroadcastEmployeeListToAdminsAsync();
        }
        catch (Exception ex) { await SendError(admin, ex.Message); }
    }

    private async Task HandleUpdateEmployee(ConnectedClient admin, NetworkMessage msg)
    {
        // There is no try block here, so a failing update throws to the caller and no OK or
        // broadcast is sent.
        var emp = msg.GetPayload<Employee>()!;
        _db.UpdateEmployee(emp);
        await SendOk(admin, "Employee updated");
        BroadcastEmployeeListToAdminsAsync();
    }

    private async Task HandleAddUserGroup(ConnectedClient admin, NetworkMessage msg)
    {
        var group = msg.GetPayload<UserGroup>()!;
        int id = _db.AddUserGroup(group);
        await SendOk(admin, $"User group '{group.Name}' added (ID:{id})");
        BroadcastUserGroupListToAdminsAsync();
    }

    private async Task HandleUpdateUserGroup(ConnectedClient admin, NetworkMessage msg)
    {
        var group = msg.GetPayload<UserGroup>()!;
        _db.UpdateUserGroup(group);
        await SendOk(admin, "User group updated");
        BroadcastUserGroupListToAdminsAsync();
    }

    private async Task HandleDeleteUserGroup(ConnectedClient admin, NetworkMessage msg)
    {
        dynamic payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        // The group is identified by an Id field, unlike the BookingId field used by booking
        // requests.
        _db.DeleteUserGroup((int)payload.Id!);
        await SendOk(admin, "User group deleted");
        BroadcastUserGroupListToAdminsAsync();
    }

    private async Task HandleGetTrafficStats(ConnectedClient admin)
    {
        var rows = _db.GetTrafficSnapshots(7);
        await SendTo(admin, NetworkMessage.Create(MessageType.TrafficStats, rows));
    }

    private async Task HandleGetLogs(ConnectedClient admin)
    {
        // last 24h, max 2000 events to keep payload size manageable
        var rows = _db.GetLogsLastHours(24, 2000);
        await SendTo(admin, NetworkMessage.Create(MessageType.ActivityLogList, rows));
    }

    private async Task HandleGetFinancial(ConnectedClient admin, NetworkMessage msg)
    {
        // Default: last 30 days
        DateTime from = DateTime.Now.AddDays(-30);
        DateTime to   = DateTime.Now;

        // An empty, blank or "{}" payload keeps the 30-day default, and each bound can be
        // overridden on its own.
        if (!string.IsNullOrWhiteSpace(msg.Payload) && msg.Payload != "{}")
        {
            dynamic payload = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            if (payload.From != null) from = (DateTime)payload.From;
            if (payload.To   != null) to   = (DateTime)payload.To;
        }

        var (revenue, refunds, settlements) = _db.GetFinancialSummary(from, to);
        int peakSessions                    = _db.GetPeakActiveSessions(from, to);

        // The second tuple value is sent as ProductRevenue and the third as TotalSessions.
        // TotalRevenue adds the first two, so 100 and 20 give 120.
        await SendTo(admin, NetworkMessage.Create(MessageType.FinancialSummary, new
        {
            SessionRevenue     = revenue,
            ProductRevenue     = refunds,
            TotalSessions      = settlements,
            TotalRevenue       = revenue + refunds,
            PeakActiveSessions = peakSessions
        }));
    }

    private async Task HandleGetSettings(ConnectedClient admin)
    {
        await SendTo(admin, NetworkMessage.Create(MessageType.SettingsList, GetAdminSettings()));
    }

    /// <summary>Every setting but the rows the licence check reads.</summary>
    private Dictionary<string, string> GetAdminSettings()
    {
        var all = _db.GetAllSettings();
        // Keys that are absent are ignored by Remove, so the remaining settings are sent
        // unchanged.
        foreach (var key in LicenseService.SettingKeys) all.Remove(key);
        return all;
    }

    // Path fallback: explicit settings path → Data/Admin or Data/Client under the process base directory.
    private string ResolveUpdatePath(string appType)
    {
        // Any appType other than "admin", null included, resolves to the client setting and
        // folder.
        string settingKey = appType == "admin" ? "AdminUpdatePath" : "ClientUpdatePath";
        string configured = _db.GetSetting(settingKey, "");
        string subDir     = appType == "admin" ? "Admin" : "Client";
        string autoPath   = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", subDir);

        // A non-blank setting wins; with a blank AdminUpdatePath, admin resolves to
        // BaseDirectory/Data/Admin.
        if (!string.IsNullOrWhiteSpace(configured))
            return configured;
        return autoPath;
    }

    // Fills the checksum cache for both deploy folders.
    public void PrewarmUpdateChecksums()
    {
        foreach (string app in new[] { "admin", "client" })
        {
            // Failures are swallowed so that one folder's error does not keep the other from being
            // prepared.
            try { _updateSvc.GetManifest(ResolveUpdatePath(app)); } catch { }
        }
    }

    private async Task HandleUpdateCheckRequest(ConnectedClient client, NetworkMessage msg)
    {
        // A null payload is treated as an empty object, which leaves AppType null and selects the
        // client paths.
        dynamic payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload ?? "{}")!;
        string? appType = (string?)payload.AppType;

        string updatePath = ResolveUpdatePath(appType!);

        // While the computer has an active session, the client gets an empty file list and its
        // number is flagged in _deferredClientUpdates; the value 1 only marks the entry.
        if (appType == "client" && _sessionService.GetActiveSession(client.ComputerId) != null)
        {
            _deferredClientUpdates[client.ComputerNumber] = 1;
            await SendTo(client, NetworkMessage.Create(MessageType.UpdateManifest, new { Files = Array.Empty<object>() }));
            Log($"PC-{client.ComputerNumber:D2}: client update deferred — session active");
            return;
        }

        // The validation output is discarded, and the manifest is sent whatever the validation
        // result.
        _updateSvc.ValidateDeployFolder(updatePath, appType!, out _);
        var manifest = _updateSvc.GetManifest(updatePath);
        await SendTo(client, NetworkMessage.Create(MessageType.UpdateManifest, new { Files = manifest }));
    }
}
