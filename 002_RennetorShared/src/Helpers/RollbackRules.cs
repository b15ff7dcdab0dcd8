namespace Rennetor.Shared.Helpers;

// A session can only be rolled backward, never forward: the new end must be
// earlier than the current end and later than the billing anchor.
public static class RollbackRules
{
	/// <summary>The fixed point every rollback offset is measured around.</summary>
	public static DateTime BillingAnchor(DateTime startTime, int carryOverSeconds)
		=> startTime;

	/// <summary>Whether a rollback request may even be considered: at most one unclaimed spare minute exists.</summary>
	public static bool IsRollable(DateTime startTime, DateTime endTime, int carryOverSeconds, int usedMinutes)
	{
		// A session with any carried-over seconds is never rollable.
		if (carryOverSeconds > 0) return false;
		// Truncated to whole minutes and clamped at zero. A paid span of 61m30s gives 61; with 60
		// used, that is rollable.
		int paidMinutes = Math.Max(0, (int)(endTime - startTime).TotalMinutes);
		return paidMinutes - usedMinutes <= 1;
	}

	/// <summary>
	/// The proposed new end: an explicit end wins over an offset from the current end.
	/// Returns a reason instead when it would not shorten the session or would reach back past the anchor.
	/// </summary>
	public static (DateTime? newEnd, string? problem) ResolveNewEnd(DateTime anchor, DateTime currentEnd, int seconds, DateTime? explicitEnd)
	{
		// The offset is subtracted from the current end. For example, an end of 14:00 with 300
		// seconds gives 13:55.
		DateTime candidate = explicitEnd ?? currentEnd.AddSeconds(-seconds);
		if (candidate >= currentEnd)
			return (null, "That would not shorten the session — pick an earlier time.");
		// Equal to the anchor is rejected too, so a valid new end is always strictly inside the
		// session.
		if (candidate <= anchor)
			return (null, "That would roll the session back past when it started.");
		return (candidate, null);
	}

	/// <summary>Used whole minutes between the anchor and the new end, including carried-over seconds.</summary>
	public static int UsedMinutes(DateTime anchor, DateTime newEnd, int carryOverSeconds)
	{
		// For example, 125 s elapsed plus 10 carried gives 135 s, which is 2 minutes. A negative
		// total clamps to 0.
		int elapsedSeconds = (int)(newEnd - anchor).TotalSeconds + carryOverSeconds;
		return Math.Max(0, elapsedSeconds) / 60;
	}
}
