/*
 * Answers a client's balance request by finding the active session for the client's computer and
 * that session's member, charging elapsed usage against the member's stored balances, and replying
 * with a single number.
 */
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        /// <summary>
        /// Each path ends by sending one MemberBalanceResult to the requesting client.
        /// </summary>
        private async Task HandleRequestSessionBalance(ConnectedClient client)
        {
            var activeSession = _sessionService.GetActiveSession(client.ComputerId);
            // With no session, or a session without a member, there is no balance to report, so
            // zero is sent.
            if (activeSession == null || !activeSession.Session.MemberId.HasValue)
            {
                await SendTo(client, NetworkMessage.Create(MessageType.MemberBalanceResult, new NumberResponse<int>(0)));
                return;
            }
            var member = _db.GetMemberById(activeSession.Session.MemberId.Value);
            
            if (member == null)
            {
                await SendTo(client, NetworkMessage.Create(MessageType.MemberBalanceResult, new NumberResponse<int>(0)));
                return;
            }
            
            // The cast truncates toward zero, dropping fractional seconds.
            var sessionSeconds = (int)(DateTime.Now - activeSession.TrueStart).TotalSeconds;
            // Postpaid sessions cost nothing here; for others, prorate the hourly rate by elapsed
            // seconds and add the cost carried from earlier sessions, e.g. 1800 s at 2.00/hour
            // plus 0.50 prior gives 1.50.
            var cost = activeSession.Session.Type != SessionType.Postpaid ? 
                (decimal)sessionSeconds * activeSession.Session.RatePerHour / 3600 + activeSession.PriorUserSessionCost 
                : decimal.Zero;

            // Both stored balances are summed before the cost is subtracted, and the result is
            // floored at zero; e.g. 1.00 + 0.20 − 1.50 gives −0.30, which is sent as 0.
            var availableTime = Math.Max(decimal.Zero, member.Balance + member.TimeBalance - cost);

            await SendTo(client, NetworkMessage.Create(MessageType.MemberBalanceResult, new NumberResponse<decimal>(availableTime)));
        }
    }
}
