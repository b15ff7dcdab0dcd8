/*
 * Stores a member's game wish in the database and then sends it as an alert to every connected
 * admin, or stores a leaderboard opt-out flag. Both handlers read the JSON payload as a dynamic
 * object and swallow every exception, so bad input is silently ignored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rennetor.Shared.Network;
using Rennetor.Shared.Models;
using Rennetor.Server.Data;
using Newtonsoft.Json;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleSubmitGameWish(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            var req = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            var wish = new GameWishInfo
            {
                MemberId   = (int)req.MemberId,
                MemberName = (string)req.MemberName,
                GameName   = (string)req.GameName,
                Notes      = req.Notes == null ? null : (string)req.Notes
            };
            int id = _db.AddGameWish(wish);
            // The new Id returned by the database is set before the broadcast, so admins receive
            // it.
            wish.Id = id;
            wish.RequestedAt = DateTime.Now;
            List<ConnectedClient> adminSnap;
            // The admin list is copied under the lock so sends are awaited outside it.
            lock (_adminLock) { adminSnap = new List<ConnectedClient>(_adminClients); }
            foreach (var admin in adminSnap)
                await SendTo(admin, NetworkMessage.Create(MessageType.GameWishAlert, wish, ""));
        }
        catch { }
    }

    private void HandleSetLeaderboardOptOut(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            var req = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            // A missing or mistyped field makes the cast throw, and the empty catch discards it.
            _db.SetLeaderboardOptOut((int)req.MemberId, (bool)req.OptOut);
        }
        catch { }
    }
}
