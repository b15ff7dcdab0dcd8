namespace Rennetor.Shared.Models;

/// <summary>
/// Admin-defined reward milestone.
/// When a member's sessions or products cross ThresholdValue the server
/// automatically assigns the linked OfferPackage to that member.
/// </summary>
public class MilestoneConfig
{
    /// <summary>
    /// A milestone fires once ThresholdValue is crossed for the chosen Metric; IsRepeatable decides
    /// whether it can fire again.
    /// </summary>
    public int             Id                    { get; set; }
    public string          Name                  { get; set; } = "";
    public string          Description           { get; set; } = "";
    public MilestoneMetric Metric                { get; set; }
    public int             ThresholdValue        { get; set; }
    public int             RewardOfferPackageId  { get; set; }
    public bool            IsRepeatable          { get; set; }
    public bool            IsActive              { get; set; } = true;

    // UI display (populated via JOIN)
    public string RewardOfferPackageName { get; set; } = "";

    // -1 (empty or -1 in string) => Applies to ALL groups
    public string AllowedUserGroupIds    { get; set; } = ""; 
    // UI flat field
    public string AllowedUserGroupNames  { get; set; } = "All Groups"; 

    /// <summary>True once the member's lifetime total for Metric reaches ThresholdValue (minutes counted as whole hours).</summary>
    public bool IsMetricReached(decimal totalSpent, long totalMinutes)
        => Metric == MilestoneMetric.TotalSpending ? totalSpent >= ThresholdValue : totalMinutes / 60 >= ThresholdValue;
}
