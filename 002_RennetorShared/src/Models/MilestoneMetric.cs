namespace Rennetor.Shared.Models;

/// <summary>Which counter a milestone's threshold is measured against.</summary>
public enum MilestoneMetric
{
	/// <summary>
	/// Counter a milestone threshold is measured against.
	/// </summary>
	TotalSpending,
	TotalHours,
}
