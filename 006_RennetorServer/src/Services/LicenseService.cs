using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rennetor.Server.Data;
using Rennetor.Shared.Licensing;
using Serilog;

namespace Rennetor.Server.Services;

/// <summary>
/// Holds the server's licence: the stored key is decoded with the built-in public key and checked
/// by LicenseValidator against this machine's hardware ID, the device count and the last time the
/// licence was seen. Activation and check-in go to the licence server, whose answer also carries
/// the update fields.
/// </summary>
[System.Reflection.Obfuscation(Exclude = false, Feature = "controlflow")]
public class LicenseService
{
    private const string LicenseKeySetting = "LicenseKey";
    private const string LastSeenSetting = "LicenseLastSeenUtc";
    /// <summary>The Settings rows the licence check reads; no admin message reads or writes them.</summary>
    public static readonly string[] SettingKeys = { LicenseKeySetting, LastSeenSetting };
    private static readonly TimeSpan CheckInInterval = TimeSpan.FromHours(6);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly DatabaseService _db;
    private System.Threading.Timer? _checkInTimer;
    private int _lastDeviceCount;

    /// <summary>
    /// Starts as Missing, so nothing counts as licensed until ValidateAsync or ActivateAsync has
    /// run.
    /// </summary>
    public LicenseStatus Status { get; private set; } = LicenseStatus.Missing;

    /// <summary>The payload of the key last decoded; null when there is no key or it did not verify.</summary>
    public LicensePayload? CurrentLicense { get; private set; }

    public string HardwareId => HardwareIdService.GetId();

    public bool UpdateAvailable { get; private set; }
    public string LatestAvailableVersion { get; private set; } = "";
    public string? DownloadUrl { get; private set; }

    public LicenseService(DatabaseService db)
    {
        _db = db;
    }

    /// <summary>
    /// Checks the stored key. With online true a valid licence is also checked in with the licence
    /// server; an unreachable server leaves the local result, a revoked answer removes the key.
    /// </summary>
    public async Task ValidateAsync(int deviceCount, bool online = true)
    {
        _lastDeviceCount = deviceCount;
        var key = _db.GetSetting(LicenseKeySetting, "");
        if (string.IsNullOrWhiteSpace(key))
        {
            CurrentLicense = null;
            Status = LicenseStatus.Missing;
            return;
        }

        if (!TryDecode(key, out var payload))
        {
            CurrentLicense = null;
            Status = LicenseStatus.BadSignature;
            return;
        }

        CurrentLicense = payload;
        var now = DateTime.UtcNow;
        var lastSeen = GetLastSeenUtc();
        var status = LicenseValidator.Validate(payload, HardwareId, deviceCount, now, lastSeen);

        if (status == LicenseStatus.Valid && online)
        {
            var answer = await CheckInAsync(payload, "checkin", deviceCount);
            if (answer?.Revoked == true)
            {
                _db.SetSetting(LicenseKeySetting, "");
                status = LicenseStatus.Revoked;
            }
        }

        if (status != LicenseStatus.ClockRollback && now > lastSeen)
            _db.SetSetting(LastSeenSetting, now.ToString("o"));
        Status = status;
    }

    /// <summary>
    /// Verifies a new key, checks it locally and activates it with the licence server, and returns
    /// the new key's status. The key is stored, and becomes CurrentLicense and Status, only after
    /// the server accepted it; a key over the device limit is stored too, so the caller can trim
    /// devices and validate again. A refused key leaves the licence in force as it was.
    /// </summary>
    public async Task<LicenseStatus> ActivateAsync(string key, int deviceCount)
    {
        _lastDeviceCount = deviceCount;
        key = key.Trim();
        if (!TryDecode(key, out var payload))
            return LicenseStatus.BadSignature;

        var now = DateTime.UtcNow;
        var status = LicenseValidator.Validate(payload, HardwareId, deviceCount, now, GetLastSeenUtc());
        if (status != LicenseStatus.Valid && status != LicenseStatus.DeviceLimitExceeded)
            return status;

        var answer = await CheckInAsync(payload, "activate", deviceCount);
        if (answer == null)
            return LicenseStatus.ActivationRequiresInternet;
        if (answer.Revoked)
            return LicenseStatus.Revoked;

        _db.SetSetting(LicenseKeySetting, key);
        _db.SetSetting(LastSeenSetting, now.ToString("o"));
        Log.Information("License {LicenseId} activated for {Customer}", payload.LicenseId, payload.CustomerName);
        CurrentLicense = payload;
        Status = status;
        return status;
    }

    /// <summary>
    /// Validates and checks in every six hours with the last device count given; the callback gets
    /// the new status whenever it changed. It runs on a timer thread.
    /// </summary>
    public void StartPeriodicCheckIn(Action<LicenseStatus> onStatusChanged)
    {
        _checkInTimer?.Dispose();
        _checkInTimer = new System.Threading.Timer(async _ =>
        {
            try
            {
                var before = Status;
                await ValidateAsync(_lastDeviceCount);
                if (Status != before) onStatusChanged(Status);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "License check-in failed");
            }
        }, null, CheckInInterval, CheckInInterval);
    }

    private static bool TryDecode(string key, [NotNullWhen(true)] out LicensePayload? payload)
    {
        using var publicKey = LicenseCrypto.LoadPublicKey();
        return LicenseKey.TryDecode(key, publicKey, out payload) && payload != null;
    }

    private DateTime GetLastSeenUtc()
    {
        var text = _db.GetSetting(LastSeenSetting, "");
        return DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.RoundtripKind, out var value)
            ? value.ToUniversalTime()
            : DateTime.MinValue;
    }

    private sealed class CheckInAnswer
    {
        public bool Revoked { get; init; }
    }

    /// <summary>
    /// Posts to the payload's CheckInUrl (when it is an absolute https URL), then to the built-in
    /// endpoints, and returns the first answer; null when none could be reached. The answer's
    /// update fields are kept.
    /// </summary>
    private async Task<CheckInAnswer?> CheckInAsync(LicensePayload payload, string action, int deviceCount)
    {
        var urls = new List<string>();
        if (Uri.TryCreate(payload.CheckInUrl, UriKind.Absolute, out var checkInUri) && checkInUri.Scheme == Uri.UriSchemeHttps)
            urls.Add(payload.CheckInUrl);
        foreach (var url in LicenseEndpoints.ActiveUrls())
            if (!urls.Contains(url)) urls.Add(url);

        var currentVersion = typeof(LicenseService).Assembly.GetName().Version;
        var body = JsonConvert.SerializeObject(new
        {
            action,
            licenseId = payload.LicenseId,
            hardwareId = HardwareId,
            deviceCount,
            version = currentVersion?.ToString(),
        });

        foreach (var url in urls)
        {
            try
            {
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync(url, content);
                if (!response.IsSuccessStatusCode) continue;
                var json = JObject.Parse(await response.Content.ReadAsStringAsync());

                var latest = (string?)json["latestVersion"] ?? "";
                LatestAvailableVersion = latest;
                DownloadUrl = (string?)json["downloadUrl"];
                UpdateAvailable = Version.TryParse(latest, out var latestVersion)
                    && currentVersion != null && latestVersion > currentVersion;

                return new CheckInAnswer
                {
                    Revoked = (bool?)json["revoked"] == true
                        || string.Equals((string?)json["status"], "revoked", StringComparison.OrdinalIgnoreCase),
                };
            }
            catch (Exception ex)
            {
                Log.Warning("License server {Url} not reachable: {Message}", url, ex.Message);
            }
        }
        return null;
    }
}
