/*
 * Turns the client's main window into a locked-down kiosk shell. Unless a process named
 * Rennetor.Server is found at startup, it hides the Windows taskbar and installs a system-wide
 * low-level keyboard hook that swallows Win, Alt+F4, Alt+Space and Alt+Tab combinations. The hook
 * reads static state: _allowAltTab, kept in step with MainViewModel property changes, and
 * _clientHwnd, captured in OnSourceInitialized. It hands Alt+Tab and Alt release to AltTabWindow
 * on the UI dispatcher. A wall-clock tick advances offline time and drives a low-time overlay, and
 * closing the window is cancelled except during app shutdown.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Rennetor.Client.Controls;
using Rennetor.Client.Services;
using Rennetor.Client.ViewModels;

namespace Rennetor.Client;

public partial class MainWindow : Window
{
    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;
    private const uint MF_BYCOMMAND = 0x00000000;
    private const uint SC_RESTORE  = 0xF120;
    private const uint SC_MOVE     = 0xF010;
    private const uint SC_SIZE     = 0xF000;
    private const uint SC_MINIMIZE = 0xF020;
    private const uint SC_MAXIMIZE = 0xF030;

    [DllImport("user32.dll")] private static extern IntPtr FindWindow(string lpClassName, string? lpWindowName);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
    [DllImport("user32.dll")] private static extern bool RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    /// <summary>
    /// Read once when the type loads; AppOwnsForeground compares the foreground window's owning
    /// process id against it.
    /// </summary>
    private static readonly uint _currentPid = (uint)Process.GetCurrentProcess().Id;

    // ── Low-level keyboard hook: blocks Win key + Alt combinations ────────
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYUP = 0x0105;

    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc proc, IntPtr hMod, uint dwThreadId);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Auto)] private static extern IntPtr GetModuleHandle(string lpModuleName);

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }
    /// <summary>
    /// Handle returned by SetWindowsHookEx; zero means no hook is installed, which
    /// UninstallKeyboardHook checks before unhooking.
    /// </summary>
    private static IntPtr _keyboardHook = IntPtr.Zero;
    /// <summary>
    /// Holds the delegate handed to native code so the garbage collector cannot reclaim it while
    /// the hook is live; it is cleared only after unhooking.
    /// </summary>
    private static LowLevelKeyboardProc? _hookProc;
    /// <summary>
    /// Assigned isDown on every Win key event, so it becomes true on press and false on release,
    /// letting a Tab press while it is held count as Win+Tab.
    /// </summary>
    private static bool _winKeyHeld;
    /// <summary>
    /// Written by the view model's PropertyChanged handler and read inside the hook callback;
    /// volatile so the callback sees the latest value. It is true during an active session or on
    /// the employee panel.
    /// </summary>
    internal static volatile bool _allowAltTab;

    /// <summary>
    /// Called for every keystroke on the desktop. Returning 1 swallows the key; otherwise it goes
    /// on through CallNextHookEx. A negative nCode is forwarded without reading lParam.
    /// </summary>
    private static IntPtr KeyboardHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var kb = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            // For any other message id both flags stay false, and the event falls through to
            // CallNextHookEx.
            bool isDown = wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN;
            bool isUp   = wParam == WM_KEYUP   || wParam == WM_SYSKEYUP;

            // Always track Win key state so Win+Tab can be detected
            if (kb.vkCode == 0x5B || kb.vkCode == 0x5C)
                _winKeyHeld = isDown;

            bool altDown  = (kb.flags & 0x20) != 0;  // LLKHF_ALTDOWN
            bool injected = (kb.flags & 0x10) != 0;  // LLKHF_INJECTED

            if (isDown)
            {
                // Block Win keys (unless admin mode)
                if (kb.vkCode is 0x5B or 0x5C && !App.IsAdminMode)
                    return 1;

                // Win+Tab combo → block unless admin mode
                if (_winKeyHeld && kb.vkCode == 0x09 && !App.IsAdminMode)
                    return 1;

                // ALT+F4 → block unless alt-tab is allowed and another window is in front
                if (altDown && kb.vkCode == 0x73 && !injected)
                {
                    // Alt+F4 is let through only when alt-tab is allowed and some other window is
                    // in front. For example, a customer's game in front can be closed this way,
                    // but the client window itself never is. Injected Alt+F4 skips this check
                    // entirely.
                    if (!_allowAltTab || GetForegroundWindow() == _clientHwnd)
                        return 1;
                }

                // ALT+SPACE → always block
                if (altDown && kb.vkCode == 0x20 && !injected)
                    return 1;

                // ALT+TAB → customer/employee only
                if (altDown && kb.vkCode == 0x09 && !App.IsAdminMode)
                {
                    // When alt-tab is allowed, the system switcher is replaced: the current
                    // foreground handle is recorded before AltTabWindow opens or advances, and the
                    // real Tab is swallowed. BeginInvoke posts the work, so the hook returns
                    // without waiting on the UI thread.
                    if (_allowAltTab)
                    {
                        Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            AltTabWindow.InitialForegroundHandle = GetForegroundWindow();
                            AltTabWindow.OpenOrCycle();
                        });
                        return 1;
                    }
                    // When alt-tab is not allowed, physical Alt+Tab is swallowed, but injected
                    // presses pass through to the next hook.
                    if (!injected)
                        return 1;
                }

                // ALT+F7 → admin mode command (admin mode only)
                if (altDown && kb.vkCode == 0x76 && App.IsAdminMode && !injected)
                {
                    // The key is swallowed even if the main window's DataContext turns out not to
                    // be a MainViewModel and the command never runs.
                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        if (Application.Current.MainWindow?.DataContext is ViewModels.MainViewModel vm)
                            vm.AdminModeCommand.Execute(null);
                    });
                    return 1;
                }
            }

            // On ALT key release: activate the selected alt-tab entry
            if (isUp && (kb.vkCode is 0x12 or 0xA4 or 0xA5) && !App.IsAdminMode) // VK_MENU, VK_LMENU, VK_RMENU
            {
                // In non-admin mode, a physical Alt release never reaches other windows. With
                // alt-tab allowed, it commits the AltTabWindow selection; otherwise only injected
                // releases are passed on.
                if (_allowAltTab)
                {
                    Application.Current.Dispatcher.BeginInvoke(() => AltTabWindow.ActivateSelected());
                    return 1;
                }
                if (!injected)
                    return 1;
            }
        }
        return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
    }

    private static void InstallKeyboardHook()
    {
        _hookProc = KeyboardHookCallback;
        using var curProcess = Process.GetCurrentProcess();
        using var curModule = curProcess.MainModule!;
        // Thread id 0 hooks every thread on the desktop, and the module handle comes from the
        // process's main module.
        _keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, GetModuleHandle(curModule.ModuleName!), 0);
    }

    private static void UninstallKeyboardHook()
    {
        // Does nothing when no hook is installed, so repeated calls and calls after a failed
        // install have no effect.
        if (_keyboardHook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_keyboardHook);
            _keyboardHook = IntPtr.Zero;
            _hookProc = null;
        }
    }

    private static IntPtr _clientHwnd = IntPtr.Zero;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Stored only once the native handle exists, which is why it is captured here and not in
        // the constructor; the hook's Alt+F4 check compares against it.
        _clientHwnd = hwnd;
        IntPtr hSysMenu = GetSystemMenu(hwnd, false);
        if (hSysMenu != IntPtr.Zero)
        {
            // Entries are removed by command id (MF_BYCOMMAND), not by position, so the order of
            // these calls does not matter.
            RemoveMenu(hSysMenu, SC_RESTORE,  MF_BYCOMMAND);
            RemoveMenu(hSysMenu, SC_MOVE,     MF_BYCOMMAND);
            RemoveMenu(hSysMenu, SC_SIZE,     MF_BYCOMMAND);
            RemoveMenu(hSysMenu, SC_MINIMIZE, MF_BYCOMMAND);
            RemoveMenu(hSysMenu, SC_MAXIMIZE, MF_BYCOMMAND);
        }
    }

    public MainWindow()
    {
        InitializeComponent();

        var vm = new MainViewModel();
        DataContext = vm;

        // UI updates go through Dispatcher.Invoke so they run on the window's thread whichever
        // thread raised PropertyChanged.
        vm.PropertyChanged += (_, e) =>
        {
            // Taskbar lifecycle — open on active session, close on logout.
            if (e.PropertyName == nameof(MainViewModel.IsActiveSession))
                Dispatcher.Invoke(UpdateTaskbarVisibility);

            // Alt-Tab is allowed in an active session or the employee panel.
            if (e.PropertyName is nameof(MainViewModel.IsActiveSession)
                               or nameof(MainViewModel.IsSecretOpen)
                               or nameof(MainViewModel.IsEmployeePanel)
                               or nameof(MainViewModel.State))
            {
                // Recomputed on any of the four listed properties. IsSecretOpen and State do not
                // enter the formula; they only trigger a refresh.
                bool allow = vm.IsActiveSession || vm.IsEmployeePanel;
                _allowAltTab = allow;
            }

            // The view model blanks the transfer password on open and after each submit; the box
            // is cleared with it.
            if (e.PropertyName == nameof(MainViewModel.TransferPassword) && vm.TransferPassword == "")
                Dispatcher.Invoke(TransferPwdBox.Clear);
        };

        // Hide the Windows taskbar unless Rennetor.Server is running on the same machine
        _devOverride = Process.GetProcessesByName("Rennetor.Server").Length > 0;
        // The taskbar is hidden and the hook installed only when Rennetor.Server is not found
        // running at startup; the check is not repeated.
        if (!_devOverride) HideTaskbar();

        // Drive timer display + overlay from wall clock — works offline
        WallClockTicker.Tick += () =>
        {
            // The view model is re-read from DataContext on each tick. The offline second is
            // advanced only when the view model asks for local ticking, but the overlay is
            // refreshed every tick.
            if (DataContext is not MainViewModel vm) return;
            if (vm.NeedsLocalTick) vm.TickOfflineSecond();
            UpdateTimerOverlay(vm);
        };

        if (!_devOverride) InstallKeyboardHook();

        Loaded += async (_, _) =>
        {
            // Without a saved configuration, the modal config dialog runs first and starts the
            // connection itself; otherwise the connection is awaited here.
            if (!vm.HasSavedConfig) ShowConfigPanel(vm);
            else await vm.ConnectAsync();
        };
    }

    private void ShowConfigPanel(MainViewModel vm)
    {
        var dlg = new ConfigWindow(vm) { Owner = this };
        dlg.ShowDialog();
        // Connection starts only if the dialog left a saved configuration; cancelling it leaves
        // the client disconnected. The task is not awaited.
        if (vm.HasSavedConfig) _ = vm.ConnectAsync();
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Alt+F4 is also swallowed at the WPF level, which covers cases the hook lets through,
        // such as when no hook was installed or the key was injected.
        if ((e.Key == Key.F4 || e.SystemKey == Key.F4)
            && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            e.Handled = true;
            return;
        }

        if (DataContext is not MainViewModel vm) return;

        // ESC — dismiss transfer dialog, gift dialog or rules view
        if (e.Key == Key.Escape)
        {
            // Only one dialog is dismissed per Escape, checked in the order transfer, gift, then
            // rules.
            if (vm.ShowTransferDialog)
            {
                vm.CloseTransferDialogCommand.Execute(null);
                e.Handled = true;
                return;
            }
            if (vm.ShowGiftDialog)
            {
                vm.CloseGiftDialogCommand.Execute(null);
                e.Handled = true;
                return;
            }
            if (vm.ShowRulesGate && vm.IsViewingRulesOnly)
            {
                vm.CloseRulesViewCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            // Compared by Key name, defaulting to F6; for example, a SecretHotkey of "f9" matches
            // Key.F9. The same combination toggles the panel open and closed.
            string hotkey = vm.SecretHotkey ?? "F6";
            if (string.Equals(key.ToString(), hotkey, StringComparison.OrdinalIgnoreCase))
            {
                if (vm.IsSecretOpen) vm.CloseSecretCommand.Execute(null);
                else                 vm.OpenSecretCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void TransferPwdBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Pushes every change to the view model; the reverse direction is only the clear-on-blank
        // handled in the constructor.
        if (DataContext is MainViewModel vm) vm.TransferPassword = TransferPwdBox.Password;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_devOverride) return;

        // During app shutdown, an active session gets a logout attempt capped at 300 ms. Task.Run
        // keeps its continuations off the blocked UI thread. Any other close request is cancelled.
        if (App.ShuttingDown)
        {
            if (DataContext is MainViewModel vm && vm.IsActiveSession)
                Task.Run(() => vm.LogoutIfActiveAsync()).Wait(300);
            return;
        }
        e.Cancel = true;
    }

    private static bool AppOwnsForeground()
    {
        var fg = GetForegroundWindow();
        // No foreground window counts as not owned, so the overlay may still show.
        if (fg == IntPtr.Zero) return false;
        GetWindowThreadProcessId(fg, out uint pid);
        return pid == _currentPid;
    }

    private TimerOverlayWindow? _timerOverlay;
    private TaskbarWindow?      _taskbar;
    private bool _devOverride;

    private void UpdateTimerOverlay(MainViewModel vm)
    {
        // Shows only for a prepaid active session with a time warning, and only while a window of
        // another process is in the foreground.
        bool show = vm.IsActiveSession
            && vm.TimeWarning
            && !vm.IsPostpaid
            && !AppOwnsForeground();

        if (show)
        {
            // A fresh overlay is created when none exists or the previous one is no longer
            // visible; it is positioned after Show and starts blinking at once.
            if (_timerOverlay == null || !_timerOverlay.IsVisible)
            {
                _timerOverlay = new TimerOverlayWindow();
                _timerOverlay.Show();
                _timerOverlay.PositionBottomRight();
                _timerOverlay.StartBlink();
            }
            _timerOverlay.UpdateTime(vm.TimeDisplay);
        }
        else if (_timerOverlay != null && _timerOverlay.IsVisible)
        {
            // The field is cleared before Close, so later ticks never touch a closing window.
            var overlay = _timerOverlay;
            _timerOverlay = null;
            overlay.Close();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        var overlay = _timerOverlay;
        _timerOverlay = null;
        overlay?.Close();

        // Unhooking and restoring the taskbar run after the overlay closes; they are not skipped
        // when the server process was found.
        UninstallKeyboardHook();
        ShowTaskbar();
        base.OnClosed(e);
    }

    private void UpdateTaskbarVisibility()
    {
        if (DataContext is not MainViewModel vm) return;
        if (vm.IsActiveSession)
        {
            // A new TaskbarWindow is made only if none is visible, and it shares the main view
            // model; on logout it is shut down and the field is cleared.
            if (_taskbar == null || !_taskbar.IsVisible)
            {
                _taskbar = new TaskbarWindow { DataContext = vm };
                _taskbar.Show();
            }
        }
        else
        {
            _taskbar?.Shutdown();
            _taskbar = null;
        }
    }

    /// <summary>
    /// Hide Windows Taskbar (Shell_TrayWnd)
    /// </summary>
    private static void HideTaskbar()
    {
        IntPtr shellTray = FindWindow("Shell_TrayWnd", "");
        if (shellTray != IntPtr.Zero)
            ShowWindow(shellTray, SW_HIDE);
    }

    /// <summary>
    /// Show Windows Taskbar (Shell_TrayWnd)
    /// </summary>
    private static void ShowTaskbar()
    {
        IntPtr shellTray = FindWindow("Shell_TrayWnd", "");
        if (shellTray != IntPtr.Zero)
            ShowWindow(shellTray, SW_SHOW);
    }
}
