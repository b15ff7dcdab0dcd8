
namespace Rennetor.Client.Services;

internal static class SplashService
{
    public static event Action<int, SplashModulePhase>? ModuleChanged;
    public static event Action<string>? StatusChanged;
    public static event Action<int>? ProgressChanged;
    /// <summary>
    /// Raised once the view model has everything it waits for; the start-up splash then closes.
    /// </summary>
    public static event Action? Completed;
    /// <summary>
    /// Raised when the start-up splash window has closed.
    /// </summary>
    public static event Action? Closed;

    public static void SetModule(int index, SplashModulePhase phase) => ModuleChanged?.Invoke(index, phase);
    public static void SetStatus(string text) => StatusChanged?.Invoke(text);
    /// <summary>
    /// Percent values outside 0 to 100 are clamped, so a caller passing 120 reports 100.
    /// </summary>
    public static void SetProgress(int percent) => ProgressChanged?.Invoke(Math.Clamp(percent, 0, 100));
    public static void SignalComplete() => Completed?.Invoke();
    public static void SignalClosed() => Closed?.Invoke();
}
