// Stand-in for the ManagedShell library (ShellManager, notification area), which isn't served here.
// Only the members the Client calls (App.Shell, Services/TrayIconFilter.cs); it shows no tray and hooks nothing.
using System.Collections.ObjectModel;
using ManagedShell.WindowsTray;

namespace ManagedShell
{
    public class ShellManager
    {
        public NotificationArea NotificationArea { get; } = new();
    }
}

namespace ManagedShell.WindowsTray
{
    public class NotificationArea
    {
        public ObservableCollection<NotifyIcon> UnpinnedIcons { get; } = new();
    }

    public class NotifyIcon
    {
        public string Path { get; set; } = "";
        public bool IsHidden { get; set; }
    }
}
