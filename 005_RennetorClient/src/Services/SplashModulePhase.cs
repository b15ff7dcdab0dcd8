namespace Rennetor.Client.Services;

/// <summary>
/// The phase of a single module within the loading splash sequence.
/// </summary>
public enum SplashModulePhase
{
    /// <summary>
    /// Module has not started loading yet.
    /// </summary>
    Idle,
    Loading,
    Done,
    Error
}
