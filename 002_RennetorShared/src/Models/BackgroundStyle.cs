namespace Rennetor.Shared.Models;

// A reusable animated background theme.
public enum BackgroundStyle
{
	/// <summary>
	/// Members are read by name only in shown code; order carries no meaning here.
	/// </summary>
	Aurora,
	Mesh,
	Rain,
	Image,
	Video,
	Off
}
