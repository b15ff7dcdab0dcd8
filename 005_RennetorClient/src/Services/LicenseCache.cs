/*
 * Keeps a license expiry timestamp in a file under the client data folder, encrypted with Windows
 * DPAPI for the current user plus a fixed entropy. Save writes the time as a round-trip string,
 * TryLoad reads it back, and IsLicenseValid compares it with the current UTC time. Save ignores
 * all errors, and TryLoad returns false on any error.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Rennetor.Shared.Helpers;

namespace Rennetor.Client.Services;

internal static class LicenseCache
{
    private static readonly string CachePath = Path.Combine(AppPaths.Client, "Data", "license_cache.dat");
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Rennetor-LicenseCache-v1");
    
    public static void Save(DateTime expiresAtUtc)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            var raw = Encoding.UTF8.GetBytes(expiresAtUtc.ToString("o"));
            // The ciphertext is bound to the current Windows user and to Entropy, so TryLoad must
            // pass the same scope and entropy or Unprotect throws.
            var encrypted = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(CachePath, encrypted);
        }
        catch { }
    }

    public static bool TryLoad(out DateTime expiresAtUtc)
    {
        expiresAtUtc = default;
        try
        {
            if (!File.Exists(CachePath)) return false;
            var encrypted = File.ReadAllBytes(CachePath);
            var raw = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            // RoundtripKind keeps the Kind that the "o" format recorded, so a UTC time written by
            // Save comes back as UTC for the comparison with DateTime.UtcNow.
            return DateTime.TryParse(Encoding.UTF8.GetString(raw), 
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out expiresAtUtc);
        }
        catch { return false; }
    }

    /// <summary>
    /// True when no license has EVER been obtained on this machine (no cache file).
    /// </summary>
    public static bool HasNoCache() => !File.Exists(CachePath);

    /// <summary>
    /// True when a cached license is still valid (not past its ExpiresAtUtc).
    /// </summary>
    public static bool IsLicenseValid()
    {
        return TryLoad(out var exp) && exp > DateTime.UtcNow;
    }
}
