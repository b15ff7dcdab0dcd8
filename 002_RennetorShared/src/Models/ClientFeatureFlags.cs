/*
 * Carries per-client settings: which client features and profile sections show, station count and
 * names, rules and center text, tray processes to hide, and sound toggles. It holds data only.
 */
namespace Rennetor.Shared.Models
{
    public class ClientFeatureFlags
    {
        public bool EnableNews { get; set; }
        public bool EnableLeaderboard { get; set; }
        /// <summary>
        /// Starts at 1, not 0, so a fresh instance describes at least one station.
        /// </summary>
        public int  TotalComputers { get; set; } = 1;
        /// <summary>
        /// Keyed by int, and stations missing from the map have no name entry.
        /// </summary>
        public Dictionary<int, string> ComputerNames { get; set; } = new();
        public bool ClientShowRulesButton { get; set; }
        public bool AllowReplyToMessages { get; set; }
        public int  AutoScreenOffMinutes  { get; set; }  // 0 = disabled

        // ── Client Profile visibility ───────────────────────────────────────
        public bool ShowTransactions    { get; set; } = true;
        /// <summary>
        /// Defaults to true, like every visibility flag here, so a fresh or partly filled instance
        /// shows each section.
        /// </summary>
        public bool ShowMilestones      { get; set; } = true;
        public bool ShowHardwareInfo    { get; set; } = true;

        // ── Desktop feature flags (per-client, can be disabled by manager) ──
        public bool ShowBookSeat        { get; set; } = true;
        /// <summary>
        /// Like the profile flags, every desktop feature defaults to on, and a flag must be cleared
        /// to hide that feature.
        /// </summary>
        public bool ShowGiftOffer       { get; set; } = true;
        public bool ShowGameWish        { get; set; } = true;
        public bool ShowProductOrdering { get; set; } = true;
        public bool ShowOnlineMembers   { get; set; } = true;
        public bool ShowHelpRequest     { get; set; } = true;
        public bool ShowAccentColorPicker { get; set; } = true;

        // ── Hidden tray icons (comma-separated process names e.g. "discord,steam") ──
        public string HiddenTrayIcons { get; set; } = "";
        public string ClientRulesText { get; set; } = "";
        public string CenterName { get; set; } = "";
        // ── Sound settings (persisted in server DB, never lost on re-login) ─
        public bool EnableSoundRemaining10m    { get; set; } = true;
        /// <summary>
        /// All sound alerts default to on.
        /// </summary>
        public bool EnableSoundMessageFromAdmin { get; set; } = true;
        public bool EnableSoundBooking30m      { get; set; } = true;
        public bool EnableSoundBooking10m      { get; set; } = true;
    }
}
