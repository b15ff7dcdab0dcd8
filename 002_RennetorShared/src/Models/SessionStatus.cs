namespace Rennetor.Shared.Models;

/// <summary>Lifecycle state of a session. Stored as an integer.</summary>
public enum SessionStatus
{
	/// <summary>
	/// Session lifecycle, persisted as an integer.
	/// </summary>
	Active,
	Ended,
	Expired
}
