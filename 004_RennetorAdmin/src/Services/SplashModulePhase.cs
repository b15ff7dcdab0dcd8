namespace Rennetor.Admin.Services;

/// <summary>
/// The phase of a single module within the loading splash sequence.
/// </summary>
public enum SplashModulePhase
{
}
