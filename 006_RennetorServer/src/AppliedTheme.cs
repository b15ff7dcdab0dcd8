namespace Rennetor.Server;

/// <summary>
/// Which stations hold the saved client theme's accent colours: a station that has just got its
/// database Id was sent the saved theme by TcpServerService when it connected, so its allowed
/// colours are those of the saved theme.
/// </summary>
public static class AppliedTheme
{
    private static readonly HashSet<int> _upToDate = new();

    public static void UpdateDeviceAllowedColors(int pcNumber)
    {
        lock (_upToDate) _upToDate.Add(pcNumber);
    }
}
