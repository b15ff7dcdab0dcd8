/*
 * Relays voice-chat and file-transfer control messages between admin clients and agent PCs, keyed
 * by PC number. A session request from an admin stores that admin in _fileTransferWatchers and, in
 * direct mode, a fresh token in _fileTransferTokens. Agent replies (port, ready) are forwarded
 * only to the admin stored for the agent's ComputerNumber, so the request must come first. A stop
 * removes both entries, and relayed file requests pass only from the currently stored admin.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Rennetor.Shared.Network;

namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        /// <summary>
        /// After the permission check, only the Data field is forwarded to the target PC; any other
        /// payload fields are dropped.
        /// </summary>
        private async Task HandleVoiceFrameToClient(ConnectedClient admin, NetworkMessage msg)
        {
            if (!await CheckAdminPermission(admin, "admin:voicechat")) return;
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int targetPcNumber = (int)data.ComputerNumber;
            SendToPC(targetPcNumber, NetworkMessage.Create(MessageType.VoiceFrameToClient, new { Data = (string)data.Data }));
        }

        /// <summary>
        /// Removes the PC's entry from _voiceWatchers and tells the agent to stop; the work is
        /// synchronous, so it returns an already completed task.
        /// </summary>
        private Task HandleStopVoiceChat(ConnectedClient admin, NetworkMessage msg)
        {
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int pcNumber = (int)data.ComputerNumber;
            _voiceWatchers.TryRemove(pcNumber, out _);
            SendToPC(pcNumber, NetworkMessage.Create(MessageType.StopVoiceChat, new { }));
            Log($"Voice chat stopped for PC-{pcNumber:D2}");
            return Task.CompletedTask;
        }

        private async Task HandleRequestFileTransferSession(ConnectedClient admin, NetworkMessage msg)
        {
            if (!await CheckAdminPermission(admin, "admin:filetransfer")) return;
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int pcNumber = (int)data.ComputerNumber;

            // Relay: optional bool in request payload, as for screen share and voice. Off by default.
            bool relayMode = data.Relay != null && (bool)data.Relay;

            // Overwrites any earlier admin for this PC, so the latest requester receives the
            // agent's later port and ready messages.
            _fileTransferWatchers[pcNumber] = admin;

            string sessionToken = "";
            // Direct mode gets a new 32-hex-digit token (Guid "N" format) stored per PC; relay
            // mode removes any older token so HandleFileTransferPort later sends an empty string.
            if (!relayMode)
            {
                sessionToken = Guid.NewGuid().ToString("N");
                _fileTransferTokens[pcNumber] = sessionToken;
            }
            else
            {
                _fileTransferTokens.TryRemove(pcNumber, out _);
            }

            // In relay mode sessionToken is still the initial empty string.
            SendToPC(pcNumber, NetworkMessage.Create(
                MessageType.RequestFileTransferSession,
                new
                {
                    RelayMode = relayMode,
                    SessionToken = sessionToken
                }
            ));

            Log($"File transfer requested for PC-{pcNumber:D2} (relay={relayMode}) by {admin.Employee?.Username}");
        }

        /// <summary>
        /// Runs for an agent message and is ignored when no admin is stored for its PC; the agent's
        /// Port is passed on as its raw JSON value, and a missing token becomes "".
        /// </summary>
        private async Task HandleFileTransferPort(ConnectedClient client, NetworkMessage msg)
        {
            if (_fileTransferWatchers.TryGetValue(client.ComputerNumber, out var admin))
            {
                _fileTransferTokens.TryGetValue(client.ComputerNumber, out var token);
                await SendTo(admin, NetworkMessage.Create(
                    MessageType.FileTransferPort,
                    new
                    {
                        ComputerNumber = client.ComputerNumber,
                        ClientIp = client.IpAddress,
                        Port = (object)JsonConvert.DeserializeObject<dynamic>(msg.Payload).Port,
                        SessionToken = token ?? ""
                    }
                ));
            }
        }

        private async Task HandleFileTransferSessionReady(ConnectedClient client, NetworkMessage msg)
        {
            // Agent reports ready — forward to admin
            if (_fileTransferWatchers.TryGetValue(client.ComputerNumber, out var admin))
            {
                await SendTo(admin, NetworkMessage.Create(
                    MessageType.FileTransferSessionReady,
                    new { ComputerNumber = client.ComputerNumber }
                ));
            }
        }

        /// <summary>
        /// Clearing both maps means later port or ready messages from this agent are no longer
        /// forwarded to any admin.
        /// </summary>
        private Task HandleStopFileTransferSession(ConnectedClient admin, NetworkMessage msg)
        {
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int pcNumber = (int)data.ComputerNumber;
            _fileTransferWatchers.TryRemove(pcNumber, out _);
            _fileTransferTokens.TryRemove(pcNumber, out _);
            SendToPC(pcNumber, NetworkMessage.Create(MessageType.StopFileTransferSession, new { }));
            Log($"File transfer stopped for PC-{pcNumber:D2}");
            return Task.CompletedTask;
        }

        private async Task HandleFileTransferRequestRelay(ConnectedClient admin, NetworkMessage msg)
        {
            if (!await CheckAdminPermission(admin, "admin:filetransfer")) return;
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int pcNumber = (int)data.ComputerNumber;
            // Only the admin currently stored as watcher for this PC may relay requests; the check
            // is by reference, so any other connection object is silently ignored.
            if (!_fileTransferWatchers.TryGetValue(pcNumber, out var watcher) || !ReferenceEquals(watcher, admin)) return;
            string requestId = (string)data.RequestId;
            string op = (string)data.Op;
            string payload = (string)data.Payload;

            // RequestId, Op and Payload go to the agent unchanged, as strings.
            SendToPC(pcNumber, NetworkMessage.Create(
                MessageType.FileTransferRequest,
                new { RequestId = requestId, Op = op, Payload = payload }
            ));
        }
    }
}
