namespace Rennetor.Shared.Models;

/// <summary>Lifecycle state of a pre-booking reservation.</summary>
public enum BookingStatus
{
	/// <summary>
	/// Reservation lifecycle states.
	/// </summary>
	Active,
	Cancelled,
	Released,
	Completed
}
