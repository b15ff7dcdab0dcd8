using Rennetor.Server.Data;
using Microsoft.Win32;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Rennetor.Shared.Notes;
using Rennetor.Shared.Security;
using Serilog;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
            /// <summary>
            /// Answers a leaderboard request with up to 50 entries. Both From and To give an
            /// explicit date range, otherwise the numeric Period picks a preset. AppId limits the
            /// board to one game when present.
            /// </summary>
            private async Task HandleGetLeaderboard(ConnectedClient client, NetworkMessage msg)
            {
                var reqObj = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                int? appId = reqObj.AppId != null ? (int)reqObj.AppId : null;
                // Both bounds must be present for the range path. A request with only one of them
                // falls through to the Period branch, which then needs Period set.
                if (reqObj.From != null && reqObj.To != null)
                {
                    // The dates are parsed as strings from the dynamic payload, so an unparsable
                    // date throws here and no reply is sent.
                    DateTime from = DateTime.Parse((string)reqObj.From);
                    DateTime to = DateTime.Parse((string)reqObj.To);
                    var entries = _db.GetLeaderboardRange(from, to, appId, 50);
                    var payload = new LeaderboardPayload { AppId = appId, Entries = entries, Games = _db.GetLeaderboardGames() };
                    await SendTo(client, NetworkMessage.Create(MessageType.LeaderboardData, payload));
                }
                else
                {
                    // Period arrives as a number and is cast straight to the enum without a range
                    // check.
                    LeaderboardPeriod period = (LeaderboardPeriod)(int)reqObj.Period;
                    var payload = GetLeaderboardPayload(period, appId);
                    await SendTo(client, NetworkMessage.Create(MessageType.LeaderboardData, payload));
                }
            }
        /// <summary>
        /// Only admin clients may assign offers. Every failed step logs a warning and returns
        /// without replying to the caller.
        /// </summary>
        private async Task HandleAssignOfferToMember(ConnectedClient client, NetworkMessage msg)
        {
            Log.Information("HandleAssignOfferToMember called");
            if (!client.IsAdmin)
            {
                Log.Warning("HandleAssignOfferToMember: Client is not admin");
                return;
            }
            var request = DeserializePayload<AssignOfferToMemberRequest>(msg);
            Log.Information("HandleAssignOfferToMember: request={@r}", request);
            if (request == null)
            {
                Log.Warning("HandleAssignOfferToMember: Failed to deserialize payload");
                return;
            }
            var offer = _db.GetOfferById(request.OfferId);
            Log.Information("HandleAssignOfferToMember: offer={@o}", offer);
            if (offer == null)
            {
                Log.Warning("HandleAssignOfferToMember: Offer not found");
                return;
            }
            // The offer is assigned in the database even when the member is offline. Only the game
            // subscription and resync below need a live connection.
            bool success = _db.AssignOfferToMember(request.OfferId, request.MemberId);
            Log.Information("HandleAssignOfferToMember: AssignOfferToMember result={success}", success);
            if (!success)
            {
                Log.Warning("HandleAssignOfferToMember: Could not assign offer to member");
                return;
            }
            int offerGameId = offer.AppId;
            Log.Information("HandleAssignOfferToMember: offerGameId={offerGameId}", offerGameId);

            // Always find a *connected* ConnectedClient for this member
            var targetClient = Clients.Values.FirstOrDefault(c => c.IsAuthenticated && c.MemberId == request.MemberId);
            Log.Information("HandleAssignOfferToMember: targetClient found={found}, IsAdmin={isAdmin}", targetClient != null, targetClient?.IsAdmin);
            if (targetClient != null)
            {
                // Updates the in-memory subscription set and the stored one together, so the
                // member sees the game now and after reconnecting.
                targetClient.SubscribedGames.Add(offerGameId);
                _db.AddSubscribedGame(targetClient.MemberId!.Value, offerGameId);
                Log.Information("HandleAssignOfferToMember: Added game {gameId} to member {memberId}", offerGameId, targetClient.MemberId);

                // Trigger resync to ensure they see everything
                await SendFullSyncToClient(targetClient);
            }
            else
            {
                Log.Warning("HandleAssignOfferToMember: No connected client found for memberId={memberId}", request.MemberId);
            }

            Log.Information("Offer assigned: offer {Offer} ‚Üí member {Member}", request.OfferId, request.MemberId);
        }
}
