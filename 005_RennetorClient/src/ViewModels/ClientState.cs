namespace Rennetor.Client.ViewModels;

/// <summary>
/// The screen the kiosk shows; MainWindow hosts one view per state.
/// </summary>
public enum ClientState
{
    Connecting,
    LockScreen,
    FirstLogin,
    ActiveSession,
    Locked,
    EmployeePanel,
    SyncingIn,
    SyncingOut
}
