/*
 * Answers a client's leaderboard request by reading its JSON payload loosely and replying with a
 * LeaderboardData message, built either from an explicit date range or from a numbered period,
 * with an optional app id passed to both paths.
 */
using Rennetor.Server.Data;
using Microsoft.Win32;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Serilog;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
            private async Task HandleGetLeaderboard(ConnectedClient client, NetworkMessage msg)
            {
                var reqObj = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                // A missing AppId becomes null and is passed on as is.
                int? appId = reqObj.AppId != null ? (int)reqObj.AppId : null;
                // Both dates must be present for the range path; if only one is given, Period is
                // used instead.
                if (reqObj.From != null && reqObj.To != null)
                {
                    // The dates are read as dates from the dynamic payload, so an unparsable
                    // date throws here and no reply is sent.
                    DateTime from = (DateTime)reqObj.From;
                    DateTime to = (DateTime)reqObj.To;
                    // The range query asks for at most 50 entries, and the list of games is sent
                    // alongside.
                    var entries = _db.GetLeaderboardRange(from, to, appId, 50);
                    var payload = new LeaderboardPayload { AppId = appId, Entries = entries, Games = _db.GetLeaderboardGames() };
                    await SendTo(client, NetworkMessage.Create(MessageType.LeaderboardData, payload));
                }
                else
                {
                    // Period arrives as a number and is cast to the enum; a request with no dates
                    // and no Period throws here.
                    LeaderboardPeriod period = (LeaderboardPeriod)(int)reqObj.Period;
                    var payload = GetLeaderboardPayload(period, appId);
                    await SendTo(client, NetworkMessage.Create(MessageType.LeaderboardData, payload));
                }
            }
}
