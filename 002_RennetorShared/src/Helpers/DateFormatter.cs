using System.Globalization;
using Rennetor.Shared.Models;

namespace Rennetor.Shared.Helpers;

/// <summary>
/// Single source of truth for how date + time is rendered. UI must not
/// construct date strings directly — call the helpers below.
/// </summary>
public static class DateFormatter
{
	/// <summary>Culture used for time-of-day formatting in this process.
	/// Set at startup; not thread-safe to mutate after first use.</summary>
	public static CultureInfo CurrentCulture { get; set; } = CultureInfo.InvariantCulture;

	/// <summary>Date with user-selected calendar: Shamsi (Jalali) or Gregorian.</summary>
	public static string FormatDate(DateTime dt) => CalendarHelper.Format(dt, "full");

	/// <summary>Time of day in HH:mm. Seconds intentionally omitted.</summary>
	public static string FormatTime(DateTime dt) => dt.ToString("HH:mm", CurrentCulture);

	/// <summary>Time of day in HH:mm:ss.</summary>
	public static string FormatTimeWithSeconds(DateTime dt) => dt.ToString("HH:mm:ss", CurrentCulture);

	/// <summary>Combined date + time.</summary>
	public static string FormatDateTime(DateTime dt) => CalendarHelper.Format(dt, "fullt");
}
