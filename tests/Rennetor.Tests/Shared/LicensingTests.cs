using System.Security.Cryptography;
using Rennetor.Shared.Licensing;

namespace Rennetor.Tests.Shared;

public class LicenseKeyTests
{
    private static readonly LicensePayload Payload = new() { LicenseId = "L1", HardwareId = "HW", MaxDevices = 5, ExpiresAtUtc = new DateTime(2030, 1, 1) };

    [Fact]
    public void KeySignedByAnotherKeyIsRefused()
    {
        using var throwaway = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var realPublic = LicenseCrypto.LoadPublicKey();

        Assert.False(LicenseKey.TryDecode(LicenseKey.Encode(Payload, throwaway), realPublic, out var p));
        Assert.Null(p);
    }

    [Fact]
    public void TamperedPayloadIsRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var parts = LicenseKey.Encode(Payload, key).Split('.');
        Assert.True(LicenseKey.TryDecode(string.Join('.', parts), key, out var ok)); // untouched key verifies
        Assert.Equal("HW", ok!.HardwareId);

        var forged = Convert.ToBase64String("{\"HardwareId\":\"HW\",\"MaxDevices\":999}"u8.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.False(LicenseKey.TryDecode($"{parts[0]}.{forged}.{parts[2]}", key, out _));
    }
}

public class LicenseValidatorTests
{
    [Fact]
    public void ChecksRunInFixedOrderFirstFailureWins()
    {
        var now = new DateTime(2026, 6, 1, 12, 0, 0);
        var p = new LicensePayload { HardwareId = "HW", MaxDevices = 2, ExpiresAtUtc = now.AddDays(-1) };
        var lastSeen = now.AddHours(2); // clock went back more than the 1 h tolerance

        // All of hardware, clock, expiry and device count fail: each fix reveals the next check.
        Assert.Equal(LicenseStatus.HardwareMismatch, LicenseValidator.Validate(p, "OTHER", 3, now, lastSeen));
        Assert.Equal(LicenseStatus.ClockRollback, LicenseValidator.Validate(p, "hw", 3, now, lastSeen));
        Assert.Equal(LicenseStatus.Expired, LicenseValidator.Validate(p, "hw", 3, now, DateTime.MinValue));
        p.ExpiresAtUtc = now.AddDays(1);
        Assert.Equal(LicenseStatus.DeviceLimitExceeded, LicenseValidator.Validate(p, "hw", 3, now, DateTime.MinValue));
        Assert.Equal(LicenseStatus.Valid, LicenseValidator.Validate(p, "hw", 2, now, DateTime.MinValue));
    }
}
