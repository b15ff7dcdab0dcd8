namespace Rennetor.Shared.Models;

/// <summary>Whether an operator-launched entry is a regular application or a game.</summary>
public enum AppType
{
	/// <summary>
	/// Regular application or game for a launched entry.
	/// </summary>
	App,
	Game
}
