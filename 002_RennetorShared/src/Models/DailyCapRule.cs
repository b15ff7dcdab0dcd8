namespace Rennetor.Shared.Models;

/// <summary>
/// A universal daily spending cap that applies across ALL devices / device types.
/// When a member exceeds the cap in a single calendar day (Client time), the session
/// is auto-voided (cost refunded) and the member is blocked from new bookings for
/// the rest of that day.
/// </summary>
public class DailyCapRule
{
    /// <summary>
    /// Amount is the cap for a single calendar day.
    /// </summary>
    public int    Id            { get; set; }
    public string Name          { get; set; } = "";
    public decimal Amount       { get; set; }

    /// <summary>
    /// Which device types this rule applies to.
    /// Comma-separated list of DeviceType IDs (e.g. "1,3,5").
    /// Empty string = applies to ALL device types.
    /// </summary>
    public string DeviceTypeIds { get; set; } = "";

    /// <summary>
    /// Resolved display names for the UI — populated by the server from DeviceTypeIds.
    /// e.g. "PC, PlayStation" or "All Devices".  Not serialized to/from DB.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DeviceTypeNames { get; set; } = "";
}
