using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rennetor.Shared.Models
{
    /// <summary>
    /// Launchable app entry; only the two image paths raise change notifications.
    /// </summary>
    public class ClientApp : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name of the calling property.
        /// </summary>
        private void OnP([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));

        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int? CategoryId { get; set; }
        public string CategoryName { get; set; } = string.Empty;
        /// <summary>
        /// Its format is not parsed here.
        /// </summary>
        public string CategoryIds { get; set; } = "";
        public string Description { get; set; } = string.Empty;
        private string _imagePath = string.Empty;
        public string ImagePath { get => _imagePath; set { _imagePath = value; OnP(); } }
        public string ImageChecksum { get; set; } = string.Empty;
        private string _sidebarImagePath = string.Empty;
        public string SidebarImagePath { get => _sidebarImagePath; set { _sidebarImagePath = value; OnP(); } }
        public string SidebarImageChecksum { get; set; } = string.Empty;
        public string LaunchUri { get; set; } = string.Empty;
        public string ProcessName { get; set; } = string.Empty;
        public string ExePath { get; set; } = string.Empty;
        public string AltExePaths { get; set; } = string.Empty;
        public string WorkingDir { get; set; } = string.Empty;
        public string LaunchParams { get; set; } = string.Empty;
        public bool IsEnabled { get; set; } = true;
        public bool AllowLeaderboard { get; set; } = true;
        // `true` means THIS app should skip the security wrap entirely —
        // bypassing SecurityProfileId, IP whitelist, process blacklist, and
        // the global watchdog. The client itself always runs normally.
        public bool DisableSecurity { get; set; }
        /// <summary>
        /// Profile applied to this app; bypassed when DisableSecurity is true.
        /// </summary>
        public int? SecurityProfileId { get; set; }
        public SecurityProfile? AppSecurityProfile { get; set; }
        // When true, the locked-down client must drop its topmost / ClipCursor
        // / exclusive-mode guards while THIS app is the focused one, otherwise
        // games running fullscreen-exclusive (DirectX borderless or true
        // exclusive both) cannot receive keyboard / mouse events and appear
        // frozen. Ignored when the app itself disables security entirely.
        public bool AllowExclusiveFullscreen { get; set; }
        // Suspends explorer.exe while THIS app is running so the shell taskbar
        // stops painting above the game. The original shell is restored when
        // the app exits. Leave off for non-fullscreen utilities or the user
        // escape shortcut becomes useless.
        public bool SuspendShellOnLaunch { get; set; }
        /// <summary>
        /// Other properties do not notify, so bindings do not refresh when they change.
        /// </summary>
        public int SortOrder { get; set; }
        public AppType Type { get; set; }
    }
}
