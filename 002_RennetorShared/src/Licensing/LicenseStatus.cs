/*
 * Outcomes of a license check; LicenseValidator returns Valid or one of four failures.
 */
namespace Rennetor.Shared.Licensing;

public enum LicenseStatus
{
	Valid,
	Missing,
	BadSignature,
	HardwareMismatch,
	Expired,
	ClockRollback,
	DeviceLimitExceeded,
	Revoked,
	ActivationRequiresInternet,
}
