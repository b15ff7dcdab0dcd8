namespace Rennetor.Shared.Models;

/// <summary>How a session is billed/identified; stored as an integer — never renumber.</summary>
public enum SessionType
{
	/// <summary>
	/// Admin is pinned to 3 and Offer to 4, so their stored values hold whatever the declaration
	/// order.
	/// </summary>
	Prepaid,
	Member,
	Postpaid,
	/// <summary>Time granted via a member offer.</summary>
	Offer = 4,
	// Stored ints are persisted — never renumber.
	Admin = 3, // admin session, no wallet
}
