using System.Security.Cryptography;
using Rennetor.Server.Data;
using Rennetor.Server.Services;
using Rennetor.Shared.Licensing;
using Rennetor.Tests.Server;

namespace Rennetor.Tests;

[Collection("Database")]
public class LicenseServiceTests
{
    [Fact]
    public async Task NoStoredKey_IsMissing()
    {
        var license = new LicenseService(ServerHarness.FreshDatabase());
        await license.ValidateAsync(0);
        Assert.Equal(LicenseStatus.Missing, license.Status);
        Assert.Null(license.CurrentLicense);
    }

    [Fact]
    public async Task MalformedKeyAndKeySignedByAnotherKey_AreRefused_AndNothingIsStored()
    {
        var license = new LicenseService(ServerHarness.FreshDatabase());

        await license.ActivateAsync("not.a-license.key", 0);
        Assert.Equal(LicenseStatus.BadSignature, license.Status);

        // A throwaway key the real public key does not accept; its check-in URL is a closed loopback port.
        using var throwaway = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var foreign = LicenseKey.Encode(new LicensePayload
        {
            LicenseId = "T1", CustomerName = "Test", HardwareId = "ANY", MaxDevices = 5,
            ExpiresAtUtc = DateTime.UtcNow.AddYears(1), CheckInUrl = "https://127.0.0.1:1/",
        }, throwaway);
        await license.ActivateAsync(foreign, 0);
        Assert.Equal(LicenseStatus.BadSignature, license.Status);
        Assert.Null(license.CurrentLicense);

        // Nothing was kept: validating the stored key again finds none.
        await license.ValidateAsync(0, false);
        Assert.Equal(LicenseStatus.Missing, license.Status);
    }
}
