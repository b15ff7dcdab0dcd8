/*
 * Handles three client requests: a PC reporting a session it started while offline, a request to
 * unlock a member account by username, and a request to log a named member into the requesting PC.
 * Each handler reads the JSON payload as a dynamic object and changes the shared computer list
 * only while holding _computersLock. Replies go back through SendTo, and NotifyAdmins pushes the
 * PC's new state to admins. The login path checks the PC and the member's funds, starts a session
 * through _sessionService, applies it to the computer, and then tells the client, the admins and
 * the member listeners, in that order.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Serilog;
using Timer = System.Threading.Timer;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    // ── notify_local_session ──────────────────────────────────────────────
    private async Task HandleNotifyLocalSession(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            var payload  = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            // A missing value becomes -1, and a missing elapsed time becomes 0. The check further
            // down starts a countdown only when the value is above zero, so -1 and 0 both stop it.
            int timeRemaining = payload?.TimeRemainingSeconds != null
                ? (int)payload.TimeRemainingSeconds
                : -1;
            int elapsedSeconds = payload?.ElapsedSeconds != null
                ? (int)payload.ElapsedSeconds
                : 0;
            // When no start time is sent, it is derived from the elapsed time. For example,
            // ElapsedSeconds 90 gives now minus 90 seconds, and no elapsed value gives now.
            DateTime sessionStart = payload?.SessionStart != null
                ? (DateTime)payload.SessionStart
                : DateTime.Now.AddSeconds(-elapsedSeconds);

            lock (_computersLock)
            {
                var comp = Find(client.ComputerNumber);
                if (comp != null)
                {
                    comp.Status               = ComputerStatus.InUse;
                    // An existing member name is kept, and only an empty name is replaced with
                    // "Guest".
                    comp.ActiveMemberName     = string.IsNullOrEmpty(comp.ActiveMemberName) ? "Guest" : comp.ActiveMemberName;
                    comp.TimeRemainingSeconds = timeRemaining;
                    comp.SessionStartTime     = sessionStart;
                    comp.IdleSince            = null;
                }
            }

            // The countdown is started or stopped after the lock has been released.
            if (timeRemaining > 0)
                StartOfflineCountdown(client.ComputerId, client.ComputerNumber, timeRemaining);
            else
                StopOfflineCountdown(client.ComputerId);
        }
        catch
        {
            // Any parse or cast failure still marks the PC InUse as Guest. Its time remaining and
            // start time stay as they were, and no countdown runs.
            lock (_computersLock)
            {
                var comp = Find(client.ComputerNumber);
                if (comp != null)
                {
                    comp.Status           = ComputerStatus.InUse;
                    comp.ActiveMemberName = "Guest";
                }
            }
            StopOfflineCountdown(client.ComputerId);
        }

        // The log line and the admin notification run after both the success path and the failure
        // path.
        Log($"PC-{client.ComputerNumber:D2}: local offline session notified — marked InUse");
        await NotifyAdmins(client.ComputerNumber);
    }

    // ── emp_unlock_member ─────────────────────────────────────────────────
    private async Task HandleEmpUnlockMember(ConnectedClient client, NetworkMessage msg)
    {
        dynamic d = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        string username = (string)d.Username;

        var member = _db.GetMemberByUsername(username);
        if (member == null)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.Error, new { Message = $"Member '{username}' not found." }));
            return;
        }

        // The lock flag is cleared without checking whether the account was locked.
        _db.SetMemberLocked(member.Id, false);
        await SendTo(client, NetworkMessage.Create(MessageType.Success, new { Message = $"Account '{username}' unlocked." }));
    }

    // ── emp_admin_login ───────────────────────────────────────────────────
    private async Task HandleEmpAdminLogin(ConnectedClient client, NetworkMessage msg)
    {
        dynamic    d         = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        string     username  = (string)d.Username;

        Computer? computer;
        // The PC is looked up by the client's id, not by its number as the offline handler does.
        lock (_computersLock) computer = FindById(client.ComputerId);

        if (computer == null || computer.IsDisabled || computer.Status != ComputerStatus.Free)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.Error,
                new { Message = "PC not available." }));
            return;
        }

        var member = _db.GetMemberByUsername(username);
        if (member == null)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.Error,
                new { Message = $"Member '{username}' not found." }));
            return;
        }

        // MaxDebt is floored at zero, so a negative value never lowers the total.
        decimal combined = member.Balance + member.BonusBalance + member.TimeBalance
                         + Math.Max(0m, member.MaxDebt);
        // A rate of zero skips the check. For example, combined 0.5 with a rate of 40 gives 30 <
        // 40, so the login is rejected; combined 1 gives 60, so it passes.
        if (computer.RatePerHour > 0 && combined * 60 < computer.RatePerHour)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.Error,
                new { Message = "Insufficient balance." }));
            return;
        }

        var devProfile = _db.GetPricingProfileForDeviceType((int)computer.DeviceType);
        var (session, error) = _sessionService.StartMemberSession(
            computer.Id,
            computer.Number,
            username,
            "",
            computer.RatePerHour,
            true,
            (int)computer.DeviceType,
            devProfile);

        if (session == null)
        {
            // StartMemberSession prefixes the first-time password setup case with
            // "FIRST_LOGIN:"; give the operator an actionable message for it.
            string message = error.StartsWith("FIRST_LOGIN:")
                ? "'" + username + "' must complete first-time password setup from a device before they can be logged in."
                : error;
            await SendTo(client, NetworkMessage.Create(MessageType.Error,
                new { Message = message }));
            return;
        }

        // The session is applied to the computer before any message is sent, so the admin
        // notification at the end reflects the new state.
        ApplySession(computer, session);
        _db.UpdateMemberLastLogin(member.Id);

        // Push personal files now that we know this is a server-managed PC
        if (!member.IsGuest)
            await SyncPersonalFilesForMemberAsync(client, member.Username);

        // The display name falls back to Username when FullName is empty, and guests are sent an
        // empty Username.
        await SendTo(client, NetworkMessage.Create(MessageType.SessionStarted, new
        {
            SessionId           = session.Id,
            MemberId            = member.Id,
            MemberName          = member.FullName.Length > 0 ? member.FullName : member.Username,
            Username            = member.IsGuest ? "" : member.Username,
            TimeRemainingSeconds = session.TimeRemainingSeconds,
            SessionType         = session.Type.ToString(),
            RatePerHour         = session.RatePerHour,
            LeaderboardOptOut   = member.LeaderboardOptOut,
            AccentColor         = member.AccentColor,
            IsGuest             = member.IsGuest,
        }));

        // Admins are notified about the PC first, then the member update is broadcast.
        await NotifyAdmins(computer.Number);
        await BroadcastMemberUpdateAsync(member.Id);
    }
}
