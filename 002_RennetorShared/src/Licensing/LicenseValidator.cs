/*
 * Checks a decoded payload against this machine, the clock and the device count. It returns the
 * first failing check, in this order: hardware, clock rollback, expiry, then devices.
 */
using System.Reflection;

namespace Rennetor.Shared.Licensing;

[Obfuscation(Exclude = false, Feature = "controlflow")]
public static class LicenseValidator
{
	private static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(1);

	public static LicenseStatus Validate(LicensePayload payload, string localHardwareId, int currentDeviceCount, DateTime nowUtc, DateTime lastSeenUtc)
	{
		if (!string.Equals(payload.HardwareId, localHardwareId, StringComparison.OrdinalIgnoreCase))
			return LicenseStatus.HardwareMismatch;
		// MinValue means no earlier sighting. Otherwise the clock may run up to an hour behind
		// lastSeenUtc: if lastSeenUtc is 12:00, a time of 11:30 passes and 10:59 fails.
		if (lastSeenUtc > DateTime.MinValue && nowUtc < lastSeenUtc - ClockTolerance)
			return LicenseStatus.ClockRollback;
		if (nowUtc > payload.ExpiresAtUtc)
			return LicenseStatus.Expired;
		// Equal counts pass: MaxDevices 5 allows five devices, and a sixth fails.
		if (currentDeviceCount > payload.MaxDevices)
			return LicenseStatus.DeviceLimitExceeded;
		return LicenseStatus.Valid;
	}
}
