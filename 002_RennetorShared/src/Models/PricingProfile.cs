namespace Rennetor.Shared.Models;

/// <summary>
/// Stepped zone within a pricing profile — defines a different hourly rate for a
/// specific time-of-day range and/or days-of-week.
/// </summary>
public class PricingTimeRule
{
    /// <summary>
    /// Minutes from midnight, where EndMinute 1440 means the end of the day.
    /// </summary>
    public int    Id               { get; set; }
    public int    PricingProfileId { get; set; }
    public int    StartMinute      { get; set; }   // 0..1439
    public int    EndMinute        { get; set; } = 1440; // 0..1440 (1440 = end of day)
    public decimal RatePerHour     { get; set; }
    public string Label            { get; set; } = "";
    /// <summary>
    /// A 7-bit mask; for example, weekends only is bit0 | bit6 = 65.
    /// </summary>
    public int    DaysOfWeek       { get; set; } = 0b_111_1111; // Sun=bit0 … Sat=bit6, default ALL
    public int    SortOrder        { get; set; }
}

/// <summary>
/// Encapsulates the entire “how much does a session cost” logic for a device.
/// Each DeviceType can have multiple PricingProfiles, but exactly one is the default.
/// Additional profiles are selectable in the booking panel for special sessions (e.g. tournament mode).
///
/// Rate stepping goes through PricingTimeRule rows (variable rates by time of day).
/// Carry-in is the ONLY discount mechanism for mid-session promotions.
/// </summary>
public class PricingProfile
{
    /// <summary>
    /// Exactly one profile per device type should have IsDefault set.
    /// </summary>
    public int    Id                      { get; set; }
    public string Name                    { get; set; } = "";
    public decimal BaseRatePerHour         { get; set; } // (Standard Daytime Rate)
    
    // Player Surcharges
    public int    BaseRateIncludedPlayers  { get; set; } = 1; // (Charge applies to 1 player)
    /// <summary>
    /// Session.GetEffectiveRatePerHour adds this for each player beyond BaseRateIncludedPlayers.
    /// </summary>
    public decimal ExtraPlayerRatePerHour  { get; set; } // (+$ per hour for extra playerss)
    
    /// <summary>
    /// The value is copied into Session.StartFee when a session starts.
    /// </summary>
    public decimal StartFee                { get; set; } // (Flat $ fee)
    public decimal MinimumTimeCost         { get; set; } // (Utility net-minimum amount, persists on time conversion)
    
    // Rounding & Block Grace — immediate vs batched. Block exists → any usage starts the clock.
    public int    BillingBlockMinutes      { get; set; } // Clock stays frozen until this many mins are used (0 = immediate billing).
                                                         // E.g. 15 → member pays for 15 mins at a time; first second triggers the rate.
    public int    GracePeriodSeconds       { get; set; } // Seconds after session start during which cost = $0.
                                                         // Works independently of BillingBlockMinutes — member pays nothing if session ends before this expires.
    public int    RoundingUnit             { get; set; } // (0, 15, 30 mins) — 0 = exact per-minute charging
    public RoundingDirection RoundingDirection { get; set; }
    
    // Carry-In
    public decimal CarryInThreshold          { get; set; }
    /// <summary>
    /// The comment limits this to 0, 25, 50, 75 or 100, but the type itself does not enforce it.
    /// </summary>
    public int    CarryInDiscountPct        { get; set; } // (Only 0, 25, 50, 75, 100)
    
    public bool   IsDefault                 { get; set; }
    
    /// <summary>If true, member is charged for the exact time they actually used, not the full allocated block.</summary>
    public bool   PrepaidBillForUsedTime    { get; set; }
    
    /// <summary>
    /// Uses a collection expression, so it starts as an empty list and is never null.
    /// </summary>
    public List<PricingTimeRule> TimeRules { get; set; } = [];
}
