/*
 * Effect choices for tiles; Glow is the only member.
 */
namespace Rennetor.Shared.Models;

public enum TileFx
{
	Glow
}
