namespace Rennetor.Shared.Models;

/// <summary>Lifecycle state of a member-side product request.</summary>
public enum ProductRequestStatus
{
	/// <summary>
	/// Member product request lifecycle states.
	/// </summary>
	Pending,
	Accepted,
	Declined
}
