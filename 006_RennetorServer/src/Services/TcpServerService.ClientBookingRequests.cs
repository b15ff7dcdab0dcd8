/*
 * Takes booking requests from client machines, stores them and relays them to every connected
 * admin, then carries an admin's approve or decline decision back to the requesting machine. A
 * request is saved with the sender's own ComputerNumber, and the decision handler later uses that
 * same number to find which connected client to notify. Any exception in either handler ends it
 * silently, with nothing sent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Rennetor.Server.Data;
using Newtonsoft.Json;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        // ==================== Client Booking Requests ====================

        private async Task HandleClientBookingRequest(ConnectedClient client, NetworkMessage msg)
        {
            try
            {
                // If a listed number does not parse as an int, the exception stops the handler
                // here, so nothing is stored or forwarded; for example "3, 5" trims to 3 and 5,
                // and each is mapped to a device name.
                dynamic req = JsonConvert.DeserializeObject(msg.Payload);

                // ComputerNumbers may be null -> fall back to client.ComputerNumber
                string numbersStr = (req.ComputerNumbers != null)
                    ? (string)req.ComputerNumbers
                    : client.ComputerNumber.ToString();

                // Resolve computer numbers to device names for display
                var names = string.Join(", ", numbersStr.Split(',')
                    .Select(n => n.Trim())
                    .Select(n => ResolveDeviceName(int.Parse(n))));

                // ComputerNumber keeps the sender's number for routing the reply, while
                // ComputerNumbers holds only the joined display names.
                var bookingReq = new ClientBookingRequestInfo
                {
                    MemberId = (int)req.MemberId,
                    MemberName = (string)req.MemberName,
                    ComputerNumber = client.ComputerNumber,
                    ComputerNumbers = names,  // display names
                    StartTime = (DateTime)req.StartTime,
                    EndTime = (DateTime)req.EndTime,
                    Notes = req.Notes != null ? (string)req.Notes : null,
                    RequestedAt = DateTime.Now
                };

                int id = _db.AddClientBookingRequest(bookingReq);
                // The database id is set before forwarding so admins can send it back as RequestId
                // in their decision.
                bookingReq.Id = id;

                // Forward to all admin clients
                List<ConnectedClient> admins;
                // Copying the list under the lock lets the awaited sends run without holding it.
                lock (_adminLock) { admins = new List<ConnectedClient>(_adminClients); }
                foreach (var a in admins)
                {
                    await SendTo(a, NetworkMessage.Create(MessageType.ClientBookingRequest, bookingReq));
                }
            }
            catch (Exception) { }
        }

        private async Task HandleClientBookingDecision(ConnectedClient client, NetworkMessage msg)
        {
            try
            {
                dynamic req = JsonConvert.DeserializeObject(msg.Payload);
                int requestId = (int)req.RequestId;
                bool approved = (bool)req.Approved;
                string adminNote = req.AdminNote != null ? (string)req.AdminNote : null;

                // The status is saved before the lookup, so the decision is stored even if no
                // requester is reached.
                _db.UpdateClientBookingRequestStatus(requestId, approved ? "Approved" : "Declined", adminNote);

                // Find the original request to send response to client
                var requests = _db.GetClientBookingRequest(requestId);
                if (requests == null) return;

                // Find the client that made this request
                var targetClient = _clients.Values.FirstOrDefault(c => c.ClientType == "client" && c.ComputerNumber == requests.ComputerNumber);

                // Only the first connected "client" with the stored number is notified; if that
                // machine is offline, no reply is sent.
                if (targetClient != null)
                {
                    await SendTo(targetClient, NetworkMessage.Create(MessageType.ClientBookingDecision, new
                    {
                        Approved = approved,
                        AdminNote = adminNote,
                        RequestId = requestId
                    }));
                }
            }
            catch (Exception) { }
        }
    }
}
