/*
 * Records client activity reports and answers a few admin requests for the TCP server. Launch and
 * exit reports write to the database and update the shared `_currentlyPlaying` map, which is keyed
 * by computer number. Each then rebroadcasts the online member list. Blocked-process reports
 * become activity log entries. Help requests and message replies are relayed to admin clients with
 * the payload unchanged. Every handler wraps its work in an empty catch, so a malformed payload or
 * a failed send is dropped silently.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using Rennetor.Server.Data;
using Rennetor.Shared.Network;
using Rennetor.Shared.Models;
using Newtonsoft.Json;
using Serilog;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    // Game launch / exit tracking from client
    private async Task HandleReportAppLaunch(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            // The dynamic fields are cast explicitly. A missing or non-numeric value throws, and
            // the catch ends the handler before any database write or broadcast.
            int memberId = (int)data.MemberId;
            string memberUsername = ResolveMemberUsername(memberId);
            int appId = (int)data.AppId;
            string appName = data.AppName;
            int computerNumber = client.ComputerNumber;
            string launchTime = data.LaunchTime;
            _db.InsertAppLaunch(memberId, memberUsername, appId, appName, computerNumber, launchTime);
            // Mark computer as currently playing
            _currentlyPlaying[client.ComputerNumber] = (string)data.AppName;
            // The broadcast runs after the map update so that receivers see the new playing state.
            await BroadcastOnlineMembersAsync();
        }
        catch { }
    }

    private async Task HandleReportAppExit(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int memberId = (int)data.MemberId;
            int appId = (int)data.AppId;
            string exitTime = data.ExitTime;
            int duration = (int)data.DurationSeconds;
            _db.UpdateLatestAppExit(memberId, appId, exitTime, duration);
            
            // Clear computer as currently playing
            _currentlyPlaying.TryRemove(client.ComputerNumber, out _);

            await BroadcastOnlineMembersAsync();
        }
        catch { }
    }

    private async Task HandleReportBlockedProcess(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int memberId = (int)data.MemberId;
            string processName = data.ProcessName;

            _db.AddLog(new ActivityLog
            {
                MemberId = memberId,
                MemberUsername = ResolveMemberUsername(memberId),
                ComputerNumber = client.ComputerNumber,
                IpAddress = client.IpAddress,
                LogType = LogType.Device,
                Action = "blocked_process_killed",
                Details = processName
            });
        }
        catch { }
        // Keeps the async signature although the body is synchronous. The completed task returns
        // immediately.
        await Task.CompletedTask;
    }

    // ── Help Requests ─────────────────────────────────────────────────────
    private async Task HandleHelpRequest(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            // Forward to all admin clients
            List<ConnectedClient> admins;
            // Copying the list under the lock lets the sends run without holding it, since a lock
            // statement cannot contain an await. Admins who connect or leave during the loop do
            // not change this snapshot.
            lock (_adminLock) admins = new List<ConnectedClient>(_adminClients);
            var alert = new NetworkMessage { Type = MessageType.HelpRequestAlert, Payload = msg.Payload };
            // If one send throws, the loop ends in the catch, and admins later in the snapshot
            // receive nothing.
            foreach (var admin in admins)
                await SendTo(admin, alert);
        }
        catch { }
    }

    // ── Message Replies ───────────────────────────────────────────────────
    private async Task HandleMessageReply(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            List<ConnectedClient> admins;
            lock (_adminLock) admins = new List<ConnectedClient>(_adminClients);
            var alert = new NetworkMessage { Type = MessageType.MessageReply, Payload = msg.Payload };
            foreach (var admin in admins)
                await SendTo(admin, alert);
        }
        catch { }
    }

    // ── Game Wishes ───────────────────────────────────────────────────────
    private async Task HandleAdminGetGameWishes(ConnectedClient client)
    {
        try
        {
            // Only wishes with status "Pending" are listed, so a wish dismissed through the
            // handler below drops out of later lists.
            var wishes = _db.GetGameWishes("Pending");
            await SendTo(client, NetworkMessage.Create(MessageType.GameWishList, wishes));
        }
        catch { }
    }

    private void HandleAdminDismissGameWish(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            // No reply is sent. The admin must request the wish list again to see the change.
            _db.UpdateGameWishStatus((int)data.WishId, "Dismissed");
        }
        catch { }
    }

    // ── Client Booking Requests ───────────────────────────────────────────
    private async Task HandleAdminGetClientBookingRequests(ConnectedClient client)
    {
        try
        {
            // As with wishes, only requests with status "Pending" are sent.
            var requests = _db.GetClientBookingRequests("Pending");
            await SendTo(client, NetworkMessage.Create(MessageType.ClientBookingRequestList, requests));
        }
        catch { }
    }

    // ── Leaderboard Opt-Out ───────────────────────────────────────────────
    private void HandleAdminSetLeaderboardOptOut(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            // Both fields are cast explicitly. A missing `OptOut` value throws, and nothing is
            // stored.
            _db.SetLeaderboardOptOut((int)data.MemberId, (bool)data.OptOut);
        }
        catch { }
    }
}
