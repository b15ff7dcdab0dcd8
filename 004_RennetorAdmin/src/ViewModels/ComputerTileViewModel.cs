/*
 * These are view models for an admin screen of computer tiles. Each ComputerTileViewModel wraps
 * one Computer snapshot and exposes its fields, along with derived labels and colour strings for
 * binding. When Update receives a new snapshot, it compares it with the previous one and raises
 * change notifications only for properties whose inputs changed, including any derived properties
 * that depend on them. An optional shared member collection is used to turn the active member id
 * into a username. A static currency code is shared by every tile, and time-based text is
 * refreshed from outside through NotifyTimeChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.ViewModels
{
    /// <summary>
    /// A selectable entry pairing a computer number with a name; only the selection flag can change
    /// after construction.
    /// </summary>
    public class PcBookingItem : INotifyPropertyChanged
    {
        public int Number { get; }
        public string Name { get; }
        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set { _isSelected = value; Notify(); } }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a call from the IsSelected
        /// setter reports "IsSelected".
        /// </summary>
        private void Notify([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new(p));
        /// <summary>
        /// Number and Name are fixed here; there is no notification for them because they never
        /// change.
        /// </summary>
        public PcBookingItem(int number, string name) { Number = number; Name = name; }
    }

    public class ComputerTileViewModel : BaseViewModel
    {
        /// <summary>
        /// This field is replaced wholesale by Update, and every display property reads through it,
        /// so a property's value changes only when this reference is swapped.
        /// </summary>
        private Computer _computer;
        /// <summary>
        /// This may be null, in which case member names come only from the computer's own
        /// ActiveMemberName.
        /// </summary>
        private readonly ObservableCollection<Member>? _members;

        public ComputerTileViewModel(Computer computer, ObservableCollection<Member>? members = null)
        {
            _computer = computer;
            _members = members;
            // The name is resolved once up front because MemberName returns the cached field
            // rather than looking it up on each read.
            ResolveMemberName();
        }

        /// <summary>
        /// The previous snapshot is kept only long enough to compare field by field, so bindings
        /// refresh just the properties whose inputs moved.
        /// </summary>
        public void Update(Computer computer)
        {
            var old = _computer;
            _computer = computer;
            // With no earlier snapshot there is nothing to compare, so every property is announced
            // at once.
            if (old == null) { RaiseAllDisplayProps(); return; }

            if (old.Number != computer.Number) OnPropertyChanged(nameof(Number));
            if (old.Name != computer.Name) OnPropertyChanged(nameof(Name));
            if (old.ActiveSessionId != computer.ActiveSessionId) OnPropertyChanged(nameof(SessionId));
            // Status feeds the four Is* flags, and it also feeds IsPostpaid, StatusText and the
            // colours below, so the flag is reused in those checks.
            bool statusEtc = old.Status != computer.Status;
            if (statusEtc)
            {
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(IsInUse));
                OnPropertyChanged(nameof(IsFree));
                OnPropertyChanged(nameof(IsLocked));
                OnPropertyChanged(nameof(IsOffline));
            }
            // IsPostpaid needs both InUse status and TimeRemainingSeconds == -1, so a change in
            // either input can flip it.
            if (statusEtc || old.TimeRemainingSeconds != computer.TimeRemainingSeconds)
                OnPropertyChanged(nameof(IsPostpaid));
            bool admin    = old.IsAdminMode     != computer.IsAdminMode;
            bool disabled = old.IsDisabled      != computer.IsDisabled;
            bool reserved = old.IsReserved      != computer.IsReserved;
            bool oor      = old.IsOutOfOrder    != computer.IsOutOfOrder;
            if (admin)    OnPropertyChanged(nameof(IsAdminMode));
            if (disabled) OnPropertyChanged(nameof(IsDisabled));
            if (reserved) OnPropertyChanged(nameof(IsReserved));
            if (oor)      OnPropertyChanged(nameof(IsOutOfOrder));
            // StatusText and TileBackground rank admin, disabled, reserved and out-of-order ahead
            // of status, so any of these changing can alter the label or the colours.
            if (statusEtc || admin || disabled || reserved || oor)
            {
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(TileBackground));
                OnPropertyChanged(nameof(StatusColor));
            }
            // Both badge colours switch to a dimmed value when disabled, so a disabled change must
            // refresh them even if the device type is unchanged.
            if (old.DeviceType != computer.DeviceType || disabled)
            {
                OnPropertyChanged(nameof(DeviceType));
                OnPropertyChanged(nameof(DeviceBadgeColor));
                OnPropertyChanged(nameof(DeviceTextColor));
            }
            if (old.DeviceTypeName != computer.DeviceTypeName) OnPropertyChanged(nameof(DeviceLabel));
            if (old.RatePerHour != computer.RatePerHour) { OnPropertyChanged(nameof(RatePerHour)); OnPropertyChanged(nameof(RateDisplay)); }
            if (old.IsConnected != computer.IsConnected) OnPropertyChanged(nameof(IsConnected));
            if (old.ActiveMemberId != computer.ActiveMemberId) OnPropertyChanged(nameof(MemberId));
            // The name is re-resolved on every update because it depends both on the member id and
            // on the external member list.
            var oldMemberName = _memberName;
            ResolveMemberName();
            if (oldMemberName != _memberName) OnPropertyChanged(nameof(MemberName));
            if (old.HasClient != computer.HasClient) OnPropertyChanged(nameof(HasClient));
            if (old.MinPlayers != computer.MinPlayers) OnPropertyChanged(nameof(MinPlayers));
            if (old.MaxPlayers != computer.MaxPlayers) OnPropertyChanged(nameof(MaxPlayers));
            if (old.ExtraPlayerCostPerHour != computer.ExtraPlayerCostPerHour) OnPropertyChanged(nameof(ExtraPlayerCostPerHour));
            if (old.ActiveSessionPlayerCount != computer.ActiveSessionPlayerCount) OnPropertyChanged(nameof(ActiveSessionPlayerCount));
            if (old.SecurityOverride != computer.SecurityOverride) OnPropertyChanged(nameof(IsSecurityEnabled));
            if (old.IpAddress != computer.IpAddress) OnPropertyChanged(nameof(IpAddress));
            if (old.MacAddress != computer.MacAddress) OnPropertyChanged(nameof(MacAddress));
            if (old.RunningApps != computer.RunningApps) OnPropertyChanged(nameof(RunningApps));

            // While the old or new snapshot is in use, these texts depend on the current clock, so
            // they are raised even when no field differs.
            if ((computer.IsInUse || old.IsInUse)
                || old.TimeRemainingSeconds != computer.TimeRemainingSeconds
                || old.SessionStartTime   != computer.SessionStartTime
                || old.CurrentEstimatedCost != computer.CurrentEstimatedCost
                || old.OutstandingCost   != computer.OutstandingCost)
            {
                OnPropertyChanged(nameof(TimeRemaining));
                OnPropertyChanged(nameof(EstimatedCostDisplay));
                OnPropertyChanged(nameof(SessionStartDisplay));
            }
        }

        /// <summary>
        /// An empty property name is the INotifyPropertyChanged convention for "all properties
        /// changed".
        /// </summary>
        private void RaiseAllDisplayProps() => OnPropertyChanged(string.Empty);

        // ── Identity ──────────────────────────────────────────────────────────
        public int Number  => _computer.Number;
        public string? Name => _computer.Name;
        public int? SessionId => _computer.ActiveSessionId;

        // ── Status ────────────────────────────────────────────────────────────
        public ComputerStatus Status => _computer.Status;
        public DeviceType DeviceType => _computer.DeviceType;
        public decimal RatePerHour   => _computer.RatePerHour;
        public bool IsConnected      => _computer.IsConnected;

        public bool IsInUse       => _computer.Status == ComputerStatus.InUse;
        /// <summary>True when the session is postpaid (TimeRemainingSeconds = -1): show a
        /// running elapsed counter on the tile instead of a countdown.</summary>
        public bool IsPostpaid    => IsInUse && _computer.TimeRemainingSeconds == -1;
        /// <summary>
        /// Every status flag is an exact comparison, so a status outside these values leaves all
        /// four false.
        /// </summary>
        public bool IsFree        => _computer.Status == ComputerStatus.Free;
        public bool IsLocked      => _computer.Status == ComputerStatus.Locked;
        public bool IsOffline     => _computer.Status == ComputerStatus.Offline;

        // ── Session info ──────────────────────────────────────────────────────
        public string MemberName => _memberName;
        /// <summary>
        /// This is the cached result of ResolveMemberName; it starts empty until the constructor
        /// resolves it.
        /// </summary>
        private string _memberName = string.Empty;

        private void ResolveMemberName()
        {
            // The username from the member list wins when the id matches an entry; for example,
            // with ActiveMemberId 5 and a member whose Id is 5, that member's Username is used,
            // and with no match, no id, or no list, ActiveMemberName is used.
            _memberName = (_computer.ActiveMemberId.HasValue
                ? _members?.FirstOrDefault(m => m.Id == _computer.ActiveMemberId!.Value)?.Username
                : null) ?? _computer.ActiveMemberName!;
        }
        public int?   MemberId   => _computer.ActiveMemberId;
        public bool   HasClient  => _computer.HasClient;
        public int    MinPlayers => _computer.MinPlayers;
        public int    MaxPlayers => _computer.MaxPlayers;
        public decimal ExtraPlayerCostPerHour => _computer.ExtraPlayerCostPerHour;
        public int    ActiveSessionPlayerCount => _computer.ActiveSessionPlayerCount;
        /// <summary>
        /// A missing override (null) counts as security enabled.
        /// </summary>
        public bool   IsSecurityEnabled => _computer.SecurityOverride ?? true;
        public string? IpAddress   => _computer.IpAddress;
        public string? MacAddress  => _computer.MacAddress;
        public string? RunningApps => _computer.RunningApps;

        // ── UI State ──────────────────────────────────────────────────────────
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // BorderColor is derived from the selection, so it is announced alongside it.
            set { Set(ref _isSelected, value); OnPropertyChanged(nameof(BorderColor)); }
        }

        public bool IsDisabled    => _computer.IsDisabled;
        public bool IsReserved    => _computer.IsReserved;
        public bool IsOutOfOrder  => _computer.IsOutOfOrder;
        public bool IsAdminMode   => _computer.IsAdminMode;

        /// <summary>Human-readable status label shown on tile</summary>
        public string StatusText
        {
            // Priority runs admin, then disabled, then reserved, then out of order, then status; a
            // reserved computer that is InUse shows "Occupied", because a running or locked
            // session outranks the reservation.
            get
            {
                if (_computer.IsAdminMode)   return "Admin";
                if (_computer.IsDisabled)    return "Disabled";
                if (_computer.IsReserved && _computer.Status != ComputerStatus.InUse
                                         && _computer.Status != ComputerStatus.Locked) return "Reserved";
                if (_computer.IsOutOfOrder)  return "Out of Order";
                // Any status other than Free, InUse or Locked is labelled "Offline".
                return _computer.Status switch
                {
                    ComputerStatus.Free   => "Ready",
                    ComputerStatus.InUse  => "Occupied",
                    ComputerStatus.Locked => "Locked",
                    _                     => "Offline"
                };
            }
        }

        public string DeviceLabel => _computer.DeviceTypeName;

        /// <summary>Display rate shown next to the device badge.</summary>
        public string RateDisplay =>
            Shared.Helpers.MoneyFormatter.Format(_computer.RatePerHour, CurrentCurrencyCode) ?? "";

        /// <summary>Dark tile background colour driven entirely by status</summary>
        public string TileBackground
        {
            // These checks follow the same precedence as StatusText, so the background always
            // matches the label's case.
            get
            {
                if (_computer.IsAdminMode)   return "#241046";
                if (_computer.IsDisabled)    return "#0C0B16";
                if (_computer.IsReserved && _computer.Status != ComputerStatus.InUse
                                         && _computer.Status != ComputerStatus.Locked) return "#161634";
                if (_computer.IsOutOfOrder)  return "#241620";
                return _computer.Status switch
                {
                    ComputerStatus.Free   => "#0C2A1C",
                    ComputerStatus.InUse  => "#2C0F18",
                    ComputerStatus.Locked => "#2C220A",
                    _                     => "#0F0E1A"
                };
            }
        }

        /// <summary>Status dot / accent colour</summary>
        public string StatusColor
        {
            get
            {
                if (_computer.IsAdminMode)   return "#C77DFF";
                if (_computer.IsDisabled)    return "#4A4762";
                if (_computer.IsReserved && _computer.Status != ComputerStatus.InUse
                                         && _computer.Status != ComputerStatus.Locked) return "#6E8BFF";
                // Unlike StatusText and TileBackground, there is no out-of-order branch here, so
                // an out-of-order computer takes the colour of its status.
                return _computer.Status switch
                {
                    ComputerStatus.Free   => "#2BE08B",
                    ComputerStatus.InUse  => "#FF5470",
                    ComputerStatus.Locked => "#FFB02E",
                    _                     => "#4A4762"
                };
            }
        }

        /// <summary>Device badge (pill) background — tinted by device type,
        /// dimmed when the PC is disabled.</summary>
        public string DeviceBadgeColor
        {
            get
            {
                if (_computer.IsDisabled) return "#151320";
                // The three PC tiers and any unlisted type share one badge colour; PlayStation5 is
                // the only type given its own.
                return _computer.DeviceType switch
                {
                    DeviceType.LowEnd or DeviceType.MidRange or DeviceType.HighEnd => "#1A1730",
                    DeviceType.PlayStation5 => "#2C220A",
                    _                      => "#1A1730"
                };
            }
        }

        /// <summary>Device badge text — colour-coded by device type.</summary>
        public string DeviceTextColor
        {
            get
            {
                // The disabled state overrides device type, matching the dimmed badge background.
                if (_computer.IsDisabled) return "#4A4762";
                return _computer.DeviceType switch
                {
                    DeviceType.LowEnd or DeviceType.MidRange or DeviceType.HighEnd => "#6E8BFF",
                    DeviceType.PlayStation5 => "#FFB02E",
                    _                      => "#A29FBD"
                };
            }
        }

        /// <summary>Selection ring colour</summary>
        public string BorderColor => _isSelected ? "#7C5CFF" : "Transparent";

        // ── Time / cost properties ────────────────────────────────────────────
        /// <summary>Countdown "mm:ss" for a prepaid session, or a running elapsed
        /// "HH:mm:ss" for a postpaid session (TimeRemainingSeconds = -1).</summary>
        public string TimeRemaining
        {
            // This text is recomputed on every read, so for postpaid sessions it only advances
            // when NotifyTimeChanged or Update raises it.
            get
            {
                if (!IsInUse) return "";
                int rem = _computer.TimeRemainingSeconds;
                // Postpaid with no start time has nothing to count from, so it shows an infinity
                // sign.
                if (rem == -1) // postpaid — show how long they've been playing
                {
                    var start = _computer.SessionStartTime;
                    if (start is null) return "∞";
                    var elapsed = DateTime.Now - start.Value;
                    // Hours come from TotalHours, so a session longer than a day shows, for
                    // example, 26 rather than wrapping back to 02.
                    return $"⏱ {(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
                }
                // Zero or negative values other than -1 (an expired or unset countdown) show
                // nothing.
                if (rem <= 0) return "";
                var ts = TimeSpan.FromSeconds(rem);
                // Hours appear only from one hour upward: 3725 seconds gives "1:02:05", while 125
                // seconds gives "02:05".
                return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}"
                                          : $"{ts.Minutes:D2}:{ts.Seconds:D2}";
            }
        }

        /// <summary>Session start time formatted for display</summary>
        public string SessionStartDisplay
        {
            get
            {
                // Start time is shown only for an in-use computer that has one.
                if (!IsInUse || _computer.SessionStartTime is null) return "";
                return Shared.Helpers.DateFormatter.FormatTime(_computer.SessionStartTime.Value);
            }
        }

        /// <summary>
        /// The display is prior outstanding cost plus either a supplied estimate or a local
        /// rate-times-elapsed estimate, and the local estimate is prefixed with "~".
        /// </summary>
        public string EstimatedCostDisplay
        {
            get
            {
                if (!IsInUse) return "";
                // A missing outstanding amount counts as zero, so it adds nothing.
                decimal priorOutstanding = _computer.OutstandingCost ?? 0;
                // A supplied estimate is preferred over computing one locally.
                if (_computer.CurrentEstimatedCost.HasValue)
                    return Shared.Helpers.MoneyFormatter.Format(priorOutstanding + _computer.CurrentEstimatedCost.Value, CurrentCurrencyCode)!;
                // Without a rate or a start time there is no basis for a local estimate, so the
                // result is empty.
                if (_computer.RatePerHour == 0 || _computer.SessionStartTime is null) return "";
                // Elapsed time is truncated to whole seconds; for example, at a rate of 60000 per
                // hour, 1800 seconds gives 1800 × 60000 / 3600 = 30000, plus any outstanding
                // amount.
                int elapsed = (int)(DateTime.Now - _computer.SessionStartTime.Value).TotalSeconds;
                var estimate = "~" + Shared.Helpers.MoneyFormatter.Format(priorOutstanding + (elapsed * _computer.RatePerHour / 3600m), CurrentCurrencyCode);
                return estimate;
            }
        }

        /// <summary>
        /// This returns the snapshot currently held, which is the one most recently passed to the
        /// constructor or to Update.
        /// </summary>
        public Computer GetComputer() => _computer;

        /// <summary>Re-resolves the cached member name.</summary>
        public void NotifyMemberChanged()
        {
            // Called when the member list changes without a new snapshot; it notifies only if the
            // resolved name actually differs.
            var old = _memberName;
            ResolveMemberName();
            if (old != _memberName) OnPropertyChanged(nameof(MemberName));
        }

        /// <summary>
        /// These two are the clock-dependent texts, and they are meant for periodic refresh while
        /// sessions run.
        /// </summary>
        public void NotifyTimeChanged()
        {
            OnPropertyChanged(nameof(TimeRemaining));
            OnPropertyChanged(nameof(EstimatedCostDisplay));
        }

        /// <summary>
        /// Only the money texts use CurrentCurrencyCode, so these two are the ones that need
        /// refreshing after it changes.
        /// </summary>
        public void NotifyCurrencyChanged()
        {
            OnPropertyChanged(nameof(RateDisplay));
            OnPropertyChanged(nameof(EstimatedCostDisplay));
        }

        /// <summary>
        /// This is static and shared by all tiles; changing it does not notify anything by itself,
        /// so each tile needs NotifyCurrencyChanged afterwards.
        /// </summary>
        public static string CurrentCurrencyCode = "IRT";
        /// <summary>
        /// This uses the snapshot's Name, the same value exposed by the Name property.
        /// </summary>
        public override string ToString() => _computer.Name;
    }
}
