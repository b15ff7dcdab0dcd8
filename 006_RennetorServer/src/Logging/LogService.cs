using System.Collections.ObjectModel;

namespace Rennetor.Server;

/// <summary>
/// The operator log shown on the dashboard; the view model binds this same collection instance.
/// </summary>
public static class LogService
{
    public static ObservableCollection<string> Entries { get; } = new();
}
