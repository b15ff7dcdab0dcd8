/*
 * Sends and receives NetworkMessage objects over a stream as UTF-8 JSON behind a 4-byte length
 * prefix. ReceiveMessageAsync returns null when the stream ends, the length is out of range or an
 * I/O error occurs.
 */
using Newtonsoft.Json;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Rennetor.Shared.Network
{
    public static class NetworkHelper
    {
        public static async Task SendMessageAsync(Stream stream, NetworkMessage message)
        {
            var json = JsonConvert.SerializeObject(message, _settings);
            var data = Encoding.UTF8.GetBytes(json);
            // BitConverter uses the machine's byte order, so both ends must share it. The prefix
            // counts bytes, not characters.
            var len = BitConverter.GetBytes(data.Length);
            // Prefix and body are separate writes, so two senders on one stream must not send at
            // the same time or their frames interleave.
            await stream.WriteAsync(len, 0, 4);
            await stream.WriteAsync(data, 0, data.Length);
            await stream.FlushAsync();
        }

        public static async Task<NetworkMessage?> ReceiveMessageAsync(Stream stream, int maxLength = 16 * 1024 * 1024)
        {
            try
            {
                var lengthBuffer = new byte[4];
                int read = 0;
                // ReadAsync may return fewer bytes than asked, so this loops until all arrive. A
                // result of 0 means the stream closed.
                while (read < 4)
                {
                    int r = await stream.ReadAsync(lengthBuffer, read, 4 - read);
                    if (r == 0) return null;
                    read += r;
                }
                int length = BitConverter.ToInt32(lengthBuffer, 0);
                // Zero, negative or over-limit lengths (16 MiB by default) are refused before any
                // buffer is allocated.
                if (length <= 0 || length > maxLength) return null;

                var dataBuffer = new byte[length];
                read = 0;
                while (read < length)
                {
                    int r = await stream.ReadAsync(dataBuffer, read, length - read);
                    if (r == 0) return null;
                    read += r;
                }
                var json = Encoding.UTF8.GetString(dataBuffer);
                return JsonConvert.DeserializeObject<NetworkMessage>(json, _settings);
            }
            catch (IOException) { return null; }
            catch (SocketException) { return null; }
            catch (ObjectDisposedException) { return null; }
        }
        private static readonly JsonSerializerSettings _settings = new() { TypeNameHandling = TypeNameHandling.None };
    }
}
