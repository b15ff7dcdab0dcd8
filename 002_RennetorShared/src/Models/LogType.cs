namespace Rennetor.Shared.Models;

/// <summary>Category tag stored on every log row; drives icon, color, and filter in the log viewer.</summary>
public enum LogType
{
	/// <summary>
	/// Category tag stored on each log row.
	/// </summary>
	System,
	Login,
	Session,
	Financial,
	Product,
	Employee,
	Member,
	Device,
	Booking,
	Error
}
