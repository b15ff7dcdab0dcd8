using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rennetor.Shared.Models
{
    /// <summary>
    /// A station's state, shared by server and client; only some setters raise notifications.
    /// </summary>
    public class Computer : INotifyPropertyChanged
    {
        private int _number;
        private string _ipAddress = string.Empty;
        private string _macAddress = string.Empty;
        private decimal _ratePerHour;
        private ComputerStatus _status;
        private bool _isConnected;
        private string _activeMemberName = string.Empty;
        private string _runningApps = string.Empty;
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Optional hook: client handlers can redirect PropertyChanged
        /// dispatch through Dispatcher.Invoke when raised from a background thread.
        /// If null, the event is raised directly (server behavior).</summary>
        public static Action<Computer, string?>? NotifyHook { get; set; }

        /// <summary>
        /// When NotifyHook is set it replaces the direct event raise, so the hook is responsible
        /// for raising PropertyChanged.
        /// </summary>
        private void Notify([CallerMemberName] string? p = null)
        {
            if (NotifyHook != null) NotifyHook(this, p);
            else PropertyChanged?.Invoke(this, new(p));
        }

        /// <summary>Public entry point for mutating helpers in client code
        /// to raise a notification for a given property.</summary>
        public void RaisePropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new(propertyName));

        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Number { get => _number; set { _number = value; Notify(); } }

        /// <summary>
        /// Client-side only — set by the UDP IP scanner to the IP this station actually
        /// engaged on.  Empty means the station is currently offline (no UDP received).
        /// </summary>
        public string BoundIp { get; set; } = string.Empty;
        public string IpAddress { get => _ipAddress; set { _ipAddress = value; Notify(); } }
        public string MacAddress { get => _macAddress; set { _macAddress = value; Notify(); } }
        /// <summary>
        /// Plain auto-properties like this do not notify.
        /// </summary>
        public DeviceType DeviceType { get; set; }
        public int MinPlayers { get; set; } = 1;
        public int MaxPlayers { get; set; } = 1;
        public bool HasClient { get; set; } = true;
        public decimal RatePerHour { get => _ratePerHour; set { _ratePerHour = value; Notify(); } }
        public decimal ExtraPlayerCostPerHour { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsReserved { get; set; }
        public bool IsOutOfOrder { get; set; }
        public bool IsAdminMode { get; set; }
        /// <summary>null = follow global kiosk setting; true = force secure; false = force bypass.</summary>
        public bool? SecurityOverride { get; set; }
        public bool LogoutDisallowed { get; set; }

        public ComputerStatus Status
        {
            get => _status;
            // IsInUse and StatusDisplay derive from status, so they are notified together; changes
            // to the admin, disabled, out-of-order or reserved flags do not notify StatusDisplay.
            set { _status = value; Notify(); Notify(nameof(IsInUse)); Notify(nameof(StatusDisplay)); }
        }

        [Newtonsoft.Json.JsonIgnore] public bool IsInUse => _status == ComputerStatus.InUse;

        [Newtonsoft.Json.JsonIgnore]
        public string StatusDisplay
        {
            get
            {
                // Precedence: admin, then disabled, then out of order, then reserved (only while
                // Free), then status.
                if (IsAdminMode) return "Admin";
                if (IsDisabled) return "Disabled";
                if (IsOutOfOrder) return "Out of Order";
                if (IsReserved && _status == Models.ComputerStatus.Free) return "Reserved";
                return _status switch
                {
                    Models.ComputerStatus.Free => "Ready",
                    Models.ComputerStatus.InUse => "Occupied",
                    Models.ComputerStatus.Locked => "Locked",
                    _ => "Offline"
                };
            }
        }

        public int? ActiveSessionId { get; set; }
        public int? ActiveMemberId { get; set; }
        public string ActiveMemberName { get => _activeMemberName; set { _activeMemberName = value; Notify(); } }
        public string RunningApps { get => _runningApps; set { _runningApps = value; Notify(); } }
        /// <summary>
        /// Plain value; it does not notify on change.
        /// </summary>
        public int TimeRemainingSeconds { get; set; }
        public DateTime? SessionStartTime { get; set; }
        public int ActiveSessionPlayerCount { get; set; }
        public decimal? CurrentEstimatedCost { get; set; }
        public decimal? OutstandingCost { get; set; }
        public bool IsConnected { get => _isConnected; set { _isConnected = value; Notify(); } }

        // ── Sync snapshots ─────────────────────────────────────────────────
        /// <summary>Local-only; never serialised.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public DateTime? IdleSince { get; set; }
        /// <summary>Software-Firewall state seen in the latest heartbeat. Null = unknown.</summary>
        public bool? FirewallEnabled { get; set; }
        /// <summary>
        /// Per-PC primary-interface network snapshot. Empty when not reported.
        /// </summary>
        public string NetworkProfile { get; set; } = "";
        /// <summary>
        /// Live network details are kept locally and never serialized.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string Hostname { get; set; } = "";
        [Newtonsoft.Json.JsonIgnore]
        public string CurrentIp { get; set; } = "";
        [Newtonsoft.Json.JsonIgnore]
        public string CurrentSubnet { get; set; } = "";
        [Newtonsoft.Json.JsonIgnore]
        public string CurrentGateway { get; set; } = "";
        [Newtonsoft.Json.JsonIgnore]
        public string CurrentDns { get; set; } = "";
        [Newtonsoft.Json.JsonIgnore]
        public string CurrentDns2 { get; set; } = "";
        [Newtonsoft.Json.JsonIgnore]
        public string CurrentInterface { get; set; } = "";

        [Newtonsoft.Json.JsonIgnore]
        public string FirewallDisplay => FirewallEnabled switch { true => "ON", false => "OFF", _ => "Unknown" };

        [Newtonsoft.Json.JsonIgnore]
        public string NetworkProfileDisplay => !string.IsNullOrEmpty(NetworkProfile) ? NetworkProfile : "Unknown";

        /// <summary>
        /// Display label for the device type.
        /// </summary>
        private string _deviceTypeName = "";
        public string DeviceTypeName { get => _deviceTypeName; set { _deviceTypeName = value; Notify(); } }

        /// <summary>Bridge: the device type as an integer for bindings that
        /// hold integers instead of the enum members.</summary>
        public int DeviceTypeIndex
        {
            // Setter casts with no range check, so any integer is accepted.
            get => (int)DeviceType;
            set => DeviceType = (DeviceType)value;
        }

        /// <summary>Server display only: the station's coming booking, e.g. "Booking at 18:30";
        /// not sent on the wire.</summary>
        private string _bookingWarning = string.Empty;
        [Newtonsoft.Json.JsonIgnore]
        public string BookingWarning { get => _bookingWarning; set { _bookingWarning = value; Notify(); } }
    }
}
