/*
 * Describes one admin device: its id and label, which computers it may control, and when, from
 * where and by whom it was last used, all kept as strings.
 */
namespace Rennetor.Shared.Models
{
    public class AdminDevice
    {
        public int Id { get; set; }
        public string DeviceId { get; set; } = "";
        public string Label { get; set; } = "";
        /// <summary>Comma-separated computer numbers this device can control. Empty = all.</summary>
        public string AllowedComputers { get; set; } = "";
        public string LastSeenAt { get; set; } = "";
        public string LastIp { get; set; } = "";
        public string LastEmployee { get; set; } = "";
    }
}
