/*
 * Derives a machine identifier by hashing the motherboard and BIOS serial numbers read through
 * WMI, and caches it for the life of the process. GetId joins the two serials with a pipe and
 * takes the SHA-256 hex digest. It then keeps the first 32 characters as eight dash-separated
 * groups of four.
 */
using System;
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Rennetor.Server.Services;

[System.Reflection.Obfuscation(Exclude = false, Feature = "controlflow")]
public static partial class HardwareIdService
{
    private static string? _cached;

    public static string GetId()
    {
        // Later calls return the cached string without querying WMI again.
        if (_cached != null) return _cached;

        var motherboard = QueryWmi("Win32_BaseBoard", "SerialNumber");
        var bios = QueryWmi("Win32_BIOS", "SerialNumber");

        var combined = motherboard + "|" + bios;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(combined)));
        // Format for readability: 8 groups of 4
        var sb = new StringBuilder();
        // Only 32 of the 64 hex digits are kept, so the result is 39 characters long: 32 digits
        // plus 7 dashes.
        for (int i = 0; i < 32; i += 4)
        {
            if (i > 0) sb.Append('-');
            sb.Append(hash, i, 4);
        }
        return _cached = sb.ToString();
    }

    /// <summary>First non-empty value of <paramref name="property"/> across the instances of a WMI class; "" when none has one.</summary>
    [SupportedOSPlatform("windows")]
    private static string QueryWmi(string wmiClass, string property)
    {
        using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
        using var results = searcher.Get();
        foreach (ManagementBaseObject obj in results)
        {
            using (obj)
            {
                var value = obj[property]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(value)) return value;
            }
        }
        return "";
    }
}
