namespace Rennetor.Shared.Models;

public enum RecurringInterval
{
	/// <summary>One-shot event, no repeating occurrences.</summary>
	None,
	/// <summary>
	/// Repeat intervals after the one-shot None.
	/// </summary>
	Weekly,
	Monthly
}
