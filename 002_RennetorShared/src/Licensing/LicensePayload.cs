/*
 * The signed body of a license key, written to JSON by LicenseKey. LicenseValidator checks
 * HardwareId, ExpiresAtUtc and MaxDevices.
 */
namespace Rennetor.Shared.Licensing;

public class LicensePayload
{
	public string LicenseId { get; set; } = "";
	public string CustomerName { get; set; } = "";
	public string HardwareId { get; set; } = "";
	public int MaxDevices { get; set; }
	public DateTime IssuedAtUtc { get; set; }
	public DateTime ExpiresAtUtc { get; set; }
	public string CheckInUrl { get; set; } = "";
}
