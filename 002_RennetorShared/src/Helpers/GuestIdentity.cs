using System.Text.RegularExpressions;

namespace Rennetor.Shared.Helpers;

// Passwordless "guest" identity for an offer session, derived from the computer
// alone so every side computes the exact same name without storage or a round-trip.
public static class GuestIdentity
{
	/// <summary>guest_ + lowercased computer name (whitespace/hyphens → underscore) or pcNN fallback.</summary>
	public static string UsernameFor(int computerNumber, string computerName)
	{
		// Computer 7 with a blank name gives guest_pc07. " Gaming-PC 3 " gives guest_gaming_pc_3.
		string clean = string.IsNullOrWhiteSpace(computerName)
			? $"pc{computerNumber:D2}"
			: Regex.Replace(computerName.ToLower().Trim(), @"[\s\-]+", "_").Trim('_');
		return "guest_" + clean;
	}
}
