/*
 * Per-connection record for one TCP client, holding its socket and stream, identity,
 * device-visibility choices, a send lock and the files it is currently uploading.
 */
using Rennetor.Shared.Models;
using System.Net.Sockets;

using System.IO;
using System.Threading;

namespace Rennetor.Server.Services
{
    public class ConnectedClient
    {
        /// <summary>
        /// Each instance gets a fresh GUID string unless something assigns another.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string ClientType { get; set; } = "";
        /// <summary>
        /// TcpClient, Stream, Employee and AllowedComputers start null despite their non-nullable
        /// types, so they must be set before being read.
        /// </summary>
        public TcpClient TcpClient { get; set; } = null!;
        public Stream Stream { get; set; } = null!;
        public string IpAddress { get; set; } = "";
        public int ComputerNumber { get; set; }
        public int ComputerId { get; set; }
        public Employee Employee { get; set; } = null!;
        public string AdminDeviceId { get; set; } = "";
        public bool ViewAllDevices { get; set; } = true;
        public bool RequestedViewAll { get; set; } = false;
        public List<int> AllowedComputers { get; set; } = null!;
        /// <summary>
        /// An initial and maximum count of one lets only a single holder in at a time, so
        /// concurrent writers can be serialized.
        /// </summary>
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public Dictionary<string, (FileStream FileStream, string RelativePath)> PufUploadStreams { get; } = new();
        public string? ActiveMemberUsername { get; set; }
        public TaskCompletionSource<bool>? PendingPufSyncCompleteTcs { get; set; }
    }
}
