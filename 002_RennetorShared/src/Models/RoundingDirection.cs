namespace Rennetor.Shared.Models;

/// <summary>Rounding rule applied to remainder minutes when billing a session.</summary>
public enum RoundingDirection
{
	/// <summary>Round to the nearest unit.</summary>
	Nearest,
	/// <summary>Always round up (ceiling).</summary>
	Up,
	/// <summary>Always round down (floor).</summary>
	Down,
	/// <summary>Disable rounding — bill exact elapsed time.</summary>
	Disabled
}
