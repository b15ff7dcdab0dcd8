namespace Rennetor.Shared.Models;

/// <summary>Lifecycle state of a member offer assignment.</summary>
public enum MemberOfferStatus
{
	/// <summary>
	/// Offer assignment lifecycle states.
	/// </summary>
	Active,
	Consumed,
	Expired,
	Voided,
	// Voided mid-booking: expires when that session settles.
	CancelledPendingExpiry,
}
