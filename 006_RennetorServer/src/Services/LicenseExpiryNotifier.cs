using Rennetor.Server.Data;

namespace Rennetor.Server.Services;

/// <summary>
/// Reminds the operator, at most once a day, that the licence expires within the reminder window
/// or has expired. The day of the last reminder is kept in Settings so a restart does not repeat it.
/// </summary>
public class LicenseExpiryNotifier
{
    private const string LastReminderSetting = "LicenseExpiryLastReminder";
    private const int ReminderDays = 30;

    private readonly DatabaseService _db;
    private readonly LicenseService _license;
    private System.Threading.Timer? _timer;

    public event Action<string>? ExpiryReminder;

    public LicenseExpiryNotifier(DatabaseService db, LicenseService license)
    {
        _db = db;
        _license = license;
    }

    /// <summary>
    /// The first check runs a minute after start, when the licence has been validated, then every
    /// hour.
    /// </summary>
    public void Start()
    {
        _timer?.Dispose();
        _timer = new System.Threading.Timer(_ => Check(), null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(1));
    }

    private void Check()
    {
        try
        {
            var license = _license.CurrentLicense;
            if (license == null) return;

            var today = DateTime.Now.ToString("yyyy-MM-dd");
            if (_db.GetSetting(LastReminderSetting, "") == today) return;

            var daysLeft = (int)Math.Ceiling((license.ExpiresAtUtc - DateTime.UtcNow).TotalDays);
            if (daysLeft > ReminderDays) return;

            var expiry = license.ExpiresAtUtc.ToLocalTime().ToString("yyyy-MM-dd");
            ExpiryReminder?.Invoke(daysLeft <= 0
                ? $"[License] The license expired on {expiry}. Renew it to keep the server running."
                : $"[License] The license expires in {daysLeft} day(s), on {expiry}. Renew it in time.");
            _db.SetSetting(LastReminderSetting, today);
        }
        catch { }
    }
}
