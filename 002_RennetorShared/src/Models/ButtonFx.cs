namespace Rennetor.Shared.Models;

// Ambient effect that travels the perimeter of every button.
public enum ButtonFx
{
	/// <summary>
	/// Perimeter button effect choice.
	/// </summary>
	Pulse,
	Sweep,
	Static
}
