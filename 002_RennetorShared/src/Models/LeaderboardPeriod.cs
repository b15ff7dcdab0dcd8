namespace Rennetor.Shared.Models;

// Period a leaderboard is computed over.
public enum LeaderboardPeriod
{
	/// <summary>
	/// Period a leaderboard is computed over.
	/// </summary>
	Weekly,
	Monthly,
	/// <summary>No start date: every row counts.</summary>
	AllTime,
}
