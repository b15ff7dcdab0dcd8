using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Rennetor.Shared.Network;

namespace Rennetor.Server.Services
{
    /// <summary>
    /// Screen-share and voice-chat relays. The admin who asks is remembered per PC; what the PC
    /// sends back goes to that admin, and the admin's requests go to the PC by ComputerNumber.
    /// </summary>
    public partial class TcpServerService
    {
        // ---- Screen share ----

        private async Task HandleRequestScreenShare(ConnectedClient admin, NetworkMessage msg)
        {
            if (!await CheckAdminPermission(admin, "admin:remoteaccess")) return;
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int pcNumber = (int)data.ComputerNumber;
            bool relayMode = data.Relay != null && (bool)data.Relay;

            _screenShareWatchers[pcNumber] = admin;
            SendToPC(pcNumber, NetworkMessage.Create(MessageType.RequestScreenShare, new { RelayMode = relayMode }));
            Log($"Screen share requested for PC-{pcNumber:D2} (relay={relayMode}) by {admin.Employee?.Username}");
        }

        private Task HandleStopScreenShare(ConnectedClient admin, NetworkMessage msg)
        {
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int pcNumber = (int)data.ComputerNumber;
            _screenShareWatchers.TryRemove(pcNumber, out _);
            SendToPC(pcNumber, NetworkMessage.Create(MessageType.StopScreenShare, new { }));
            Log($"Screen share stopped for PC-{pcNumber:D2}");
            return Task.CompletedTask;
        }

        /// <summary>The PC's frame (Base64) goes on unchanged to the watching admin.</summary>
        private async Task HandleScreenFrameRelay(ConnectedClient client, NetworkMessage msg)
        {
            if (_screenShareWatchers.TryGetValue(client.ComputerNumber, out var admin))
                await SendTo(admin, msg);
        }

        /// <summary>The PC's direct-mode port, with its address, for the admin to connect to.</summary>
        private async Task HandleScreenSharePort(ConnectedClient client, NetworkMessage msg)
        {
            if (_screenShareWatchers.TryGetValue(client.ComputerNumber, out var admin))
            {
                await SendTo(admin, NetworkMessage.Create(
                    MessageType.ScreenSharePort,
                    new
                    {
                        ClientIp = client.IpAddress,
                        Port = (int)JsonConvert.DeserializeObject<dynamic>(msg.Payload).Port,
                        ComputerNumber = client.ComputerNumber
                    }
                ));
            }
        }

        private Task HandleRemoteInputRelay(ConnectedClient admin, NetworkMessage msg)
        {
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int pcNumber = (int)data.ComputerNumber;
            SendToPC(pcNumber, NetworkMessage.Create(MessageType.RemoteInput, new { Data = (string)data.Data }));
            return Task.CompletedTask;
        }

        /// <summary>The PC's clipboard text goes on unchanged to the watching admin.</summary>
        private async Task HandleRemoteClipboardResult(ConnectedClient client, NetworkMessage msg)
        {
            if (_screenShareWatchers.TryGetValue(client.ComputerNumber, out var admin))
                await SendTo(admin, msg);
        }

        // ---- Voice chat ----

        private async Task HandleRequestVoiceChat(ConnectedClient admin, NetworkMessage msg)
        {
            if (!await CheckAdminPermission(admin, "admin:voicechat")) return;
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int pcNumber = (int)data.ComputerNumber;
            bool relayMode = data.Relay != null && (bool)data.Relay;

            _voiceWatchers[pcNumber] = admin;
            SendToPC(pcNumber, NetworkMessage.Create(MessageType.RequestVoiceChat, new { RelayMode = relayMode }));
            Log($"Voice chat requested for PC-{pcNumber:D2} (relay={relayMode}) by {admin.Employee?.Username}");
        }

        private async Task HandleVoiceChatPort(ConnectedClient client, NetworkMessage msg)
        {
            if (_voiceWatchers.TryGetValue(client.ComputerNumber, out var admin))
            {
                await SendTo(admin, NetworkMessage.Create(
                    MessageType.VoiceChatPort,
                    new
                    {
                        ClientIp = client.IpAddress,
                        Port = (int)JsonConvert.DeserializeObject<dynamic>(msg.Payload).Port,
                        ComputerNumber = client.ComputerNumber
                    }
                ));
            }
        }

        /// <summary>The PC's microphone frame (Data) goes on unchanged to the admin in the call.</summary>
        private async Task HandleVoiceFrameToAdmin(ConnectedClient client, NetworkMessage msg)
        {
            if (_voiceWatchers.TryGetValue(client.ComputerNumber, out var admin))
                await SendTo(admin, msg);
        }
    }
}
