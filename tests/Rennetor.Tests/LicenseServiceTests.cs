using System.Security.Cryptography;
using Rennetor.Server.Data;
using Rennetor.Server.Services;
using Newtonsoft.Json.Linq;
using Rennetor.Shared.Licensing;
using Rennetor.Shared.Network;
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
    public async Task MalformedKeyAndKeySignedByAnotherKey_AreRefused_NothingIsStored_TheLicenceInForceStays()
    {
        var license = new LicenseService(ServerHarness.FreshDatabase());
        // The licence in force, as a validated stored key leaves it; no key is made for it.
        var inForce = new LicensePayload { LicenseId = "L1", HardwareId = "THIS-PC", MaxDevices = 3 };
        typeof(LicenseService).GetProperty(nameof(LicenseService.CurrentLicense))!.SetValue(license, inForce);
        typeof(LicenseService).GetProperty(nameof(LicenseService.Status))!.SetValue(license, LicenseStatus.Valid);

        Assert.Equal(LicenseStatus.BadSignature, await license.ActivateAsync("not.a-license.key", 0));

        // A throwaway key the real public key does not accept; its check-in URL is a closed loopback port.
        using var throwaway = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var foreign = LicenseKey.Encode(new LicensePayload
        {
            LicenseId = "T1", CustomerName = "Test", HardwareId = "ANY", MaxDevices = 5,
            ExpiresAtUtc = DateTime.UtcNow.AddYears(1), CheckInUrl = "https://127.0.0.1:1/",
        }, throwaway);
        Assert.Equal(LicenseStatus.BadSignature, await license.ActivateAsync(foreign, 0));
        Assert.Equal((LicenseStatus.Valid, 3), (license.Status, license.CurrentLicense!.MaxDevices));

        // Nothing was kept: validating the stored key again finds none.
        await license.ValidateAsync(0, false);
        Assert.Equal(LicenseStatus.Missing, license.Status);
    }

    [Fact]
    public async Task AdminsNeitherReadNorWriteTheRowsTheLicenceCheckReads()
    {
        using var server = new ServerHarness();
        server.Db.SetSetting("LicenseLastSeenUtc", DateTime.UtcNow.ToString("o"));
        using var admin = await server.AdminAsync();

        await admin.SendAsync(MessageType.GetSettings, new { });
        var settings = (JObject)await admin.ExpectAsync(MessageType.SettingsList);
        Assert.Null(settings["LicenseLastSeenUtc"]);
        Assert.NotNull(settings["MouseSpeedDefaultFixed"]);

        await admin.SendAsync(MessageType.UpdateSetting, new { Key = "LicenseLastSeenUtc", Value = "" });
        await admin.ExpectAsync(MessageType.Error);
        Assert.NotEqual("", server.Db.GetSetting("LicenseLastSeenUtc", ""));
    }
}
