using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Rennetor.Client;

public partial class WarningOverlayWindow : Window
{
    /// <summary>
    /// SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE lets SetWindowPos change only the Z-order, so the
    /// pulse never moves, resizes or steals activation.
    /// </summary>
    private const uint SWP_NOMOVE     = 0x0002;
    private const uint SWP_NOSIZE     = 0x0001;
    private const uint SWP_NOACTIVATE = 0x0010;
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const int  SW_RESTORE     = 9;
    private const int  SW_MINIMIZE    = 6;
    /// <summary>
    /// The dismiss timer fires once after this many seconds and starts the fade-out and focus
    /// hand-back.
    /// </summary>
    private const int DisplaySeconds = 7;

    // True while at least one WarningOverlayWindow instance is open
    public static bool IsOpen => _openCount > 0;
    /// <summary>
    /// Counted in OnLoaded and released in OnClosed, so a window closed before it loaded never
    /// lowers the count.
    /// </summary>
    private static int _openCount = 0;

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool   SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool   BringWindowToTop(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern IntPtr SetActiveWindow(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool   ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool   IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool   AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("user32.dll")] private static extern uint   GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern int ChangeDisplaySettings(IntPtr lpDevMode, int dwFlags); // IntPtr.Zero, 0  reverts to registry settings

    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndAfter, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// Stays zero until SourceInitialized creates the native handle; the topmost tick skips
    /// SetWindowPos while it is zero.
    /// </summary>
    private nint              _hwnd;
    private nint _prevForeground;
    private readonly DispatcherTimer _dismiss = new() { Interval = TimeSpan.FromSeconds(DisplaySeconds) };
    private readonly DispatcherTimer _topmost = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private bool _closing;
    private bool _counted;

    public WarningOverlayWindow(string message)
    {
        InitializeComponent();
        MsgText.Text = message;
        // Captured before Show, so it holds the app that was in front when the warning was raised;
        // focus is handed back to it on dismiss.
        _prevForeground = GetForegroundWindow();

        SourceInitialized += OnSourceInitialized;
        Loaded            += OnLoaded;

        _dismiss.Tick += (_, _) => FadeOutAndRestore();

        // Pulse HWND_TOPMOST every 500 ms for the duration ensures the
        // overlay stays above the resolution-restore logic and any other app
        // that calls SetForegroundWindow / BringWindowToTop on itself.
        _topmost.Tick += (_, _) =>
        {
            if (_hwnd != IntPtr.Zero)
                SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        };
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _hwnd = new WindowInteropHelper(this).Handle;
        // Move to HWND_TOPMOST immediately so nothing starts below it
        SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0,
            SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // _counted keeps OnClosed from decrementing unless this increment happened, so IsOpen
        // never goes below zero.
        _openCount++;
        _counted = true;
        // Timers start only after the foreground attempt, so the first topmost pulse and the
        // dismiss countdown run from the moment the overlay is shown.
        ForceToForeground(_hwnd, _prevForeground);
        _topmost.Start();
        _dismiss.Start();
    }

    // Tries to give this HWND the foreground AT MULTIPLE LAYERS.
    private static void TryActivate(IntPtr hwnd)
    {
        // SetForegroundWindow is often refused from a background process; briefly attaching to the
        // foreground thread's input queue lets the calls below take effect.
        IntPtr curFg = GetForegroundWindow();
        uint fgTid  = curFg != IntPtr.Zero ? GetWindowThreadProcessId(curFg, out _) : 0;
        uint myTid  = GetCurrentThreadId();
        bool attached = false;
        try
        {
            // Attaching a thread to itself or to thread 0 is not valid, so the attach is done only
            // across two distinct, known threads.
            if (myTid != 0 && fgTid != 0 && myTid != fgTid)
                attached = AttachThreadInput(myTid, fgTid, true);
            SetForegroundWindow(hwnd);
            BringWindowToTop(hwnd);
            SetActiveWindow(hwnd);
        }
        catch { }
        finally
        {
            // Detach only if the attach succeeded, so input queues are never left joined after
            // this returns.
            if (attached)
                try { AttachThreadInput(myTid, fgTid, false); } catch { }
        }
    }

    // Forces the overlay into the foreground with a hard resolution reset
    // last-resort for apps running in exclusive-fullscreen D3D mode.
    private static void ForceToForeground(nint hwnd, IntPtr prevForeground)
    {
        // A minimised window cannot take the foreground, so it is restored first.
        if (IsIconic(hwnd))
            ShowWindow(hwnd, SW_RESTORE);

        TryActivate(hwnd);

        // If we still don't have focus, the previous app is exclusive-fullscreen.
        // Minimise it to break D3D exclusive mode, then force the resolution reset,
        // then activate.
        if (GetForegroundWindow() != hwnd && prevForeground != IntPtr.Zero && prevForeground != hwnd)
        {
            try { ShowWindow(prevForeground, SW_MINIMIZE); } catch { }
            // Reverts the display to its registry mode after the fullscreen app is minimised, then
            // activation is retried.
            try { ChangeDisplaySettings(IntPtr.Zero, 0); } catch { }
            TryActivate(hwnd);
        }
    }

    private void FadeOutAndRestore()
    {
        // Both the dismiss tick and any other caller can reach here; the flag makes the restore
        // and Close happen once.
        if (_closing) return;
        _closing = true;
        _dismiss.Stop();
        _topmost.Stop();

        // Return focus to the previous app before closing
        if (_prevForeground != IntPtr.Zero && _prevForeground != _hwnd)
        {
            if (IsIconic(_prevForeground))
                ShowWindow(_prevForeground, SW_RESTORE);
            TryActivate(_prevForeground);
        }

        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Timers are stopped here as well, so a window closed from outside does not keep ticking
        // on a dead handle.
        if (_counted) { _openCount--; _counted = false; }
        _dismiss.Stop();
        _topmost.Stop();
        base.OnClosed(e);
    }
}
