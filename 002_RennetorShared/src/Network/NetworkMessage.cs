/*
 * Wraps a typed payload as a JSON string together with a message type and sender id. Create
 * serializes the payload and GetPayload<T> deserializes it back, so the payload is JSON nested
 * inside the outer message's JSON.
 */
using Newtonsoft.Json;

namespace Rennetor.Shared.Network
{
    public class NetworkMessage
    {
        public string SenderId { get; set; } = string.Empty;
        public string Payload { get; set; } = string.Empty;
        public MessageType Type { get; set; }

        public static NetworkMessage Create<T>(MessageType type, T payload, string senderId = "") =>
            new() { Type = type, Payload = JsonConvert.SerializeObject(payload), SenderId = senderId };

        public T? GetPayload<T>() => JsonConvert.DeserializeObject<T>(Payload);
    }
}
