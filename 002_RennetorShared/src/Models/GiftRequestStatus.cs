namespace Rennetor.Shared.Models;

/// <summary>Lifecycle state of a member gift request.</summary>
public enum GiftRequestStatus
{
	/// <summary>
	/// Gift request lifecycle states.
	/// </summary>
	Pending,
	Approved,
	Rejected,
}
