namespace Rennetor.Server.ViewModels
{
    /// <summary>
    /// One row of the security-profile editor lists (built-in kills, custom kills, blocked websites,
    /// apps allowed after logout); only built-in kills use IsEnabled.
    /// </summary>
    public class SecKillEntry
    {
        public string Name { get; set; } = "";
        public bool IsEnabled { get; set; } = true;
    }
}
