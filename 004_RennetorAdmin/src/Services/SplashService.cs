namespace Rennetor.Admin.Services;

internal static class SplashService
{
    public static event Action<int, SplashModulePhase>? ModuleChanged;
    public static event Action<string>? StatusChanged;
    public static event Action<int>? ProgressChanged;
}
