/*
 * Named hourly price, optionally linked to a DeviceType, with a default flag.
 */
namespace Rennetor.Shared.Models;

public class Rate
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal PricePerHour { get; set; }
    public DeviceType? DeviceType { get; set; }
    public bool IsDefault { get; set; }
}
