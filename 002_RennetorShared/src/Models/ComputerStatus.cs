namespace Rennetor.Shared.Models;

/// <summary>Operational state of a registered client machine. Stored as an integer.</summary>
public enum ComputerStatus
{
	// Declaration order is persisted: Locked was added at the END so stored ints
	// keep decoding to the same status.
	Offline, // machine not connected
	Free, // connected, no active session
	InUse, // connected, session running
	/// <summary>
	/// Must stay last so persisted integers keep decoding to the same status.
	/// </summary>
	Locked // connected, sitting at the lock screen
}
