namespace Rennetor.Shared.Models;

/// <summary>Lifecycle state of a running-tab UserSession; never renumber.</summary>
public enum UserSessionStatus
{
	/// <summary>
	/// Tab states, persisted as integers.
	/// </summary>
	Open,
	Done
}
