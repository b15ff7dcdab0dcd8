/*
 * Kinds of client device, three PC tiers plus a console.
 */
namespace Rennetor.Shared.Models;

public enum DeviceType
{
	LowEnd,
	MidRange,
	HighEnd,
	PlayStation5
}
