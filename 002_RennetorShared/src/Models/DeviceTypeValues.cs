namespace Rennetor.Shared.Models
{
    /// <summary>
    /// Shared ordered list of all DeviceType values. Consumers do
    /// <c>new ObservableCollection&lt;DeviceType&gt;(DeviceTypeValues.All)</c>.
    /// </summary>
    public static class DeviceTypeValues
    {
        /// <summary>
        /// Fixed display order; new enum values must be added here to appear in pickers.
        /// </summary>
        public static IReadOnlyList<DeviceType> All { get; } =
            new[] { DeviceType.LowEnd, DeviceType.MidRange, DeviceType.HighEnd, DeviceType.PlayStation5 };
    }
}
