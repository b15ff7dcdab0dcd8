/*
 * Shows a short, topmost notification that fades in, stays about three seconds and fades out, with
 * an accent that depends on whether it reports an error. The constructor sets text and colours and
 * wires handlers. Once the native handle exists, OnSourceInitialized sets extended styles and pins
 * the window topmost. OnLoaded registers it with AdminToastManager, fades it in and starts a
 * polling timer whose tick calls FadeOut, which closes the window, and OnClosed unregisters it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Rennetor.Admin.Windows;

public partial class AdminToastWindow : Window
{
    // ── Win32 ─────────────────────────────────────────────────────────────
    private const int  GWL_EXSTYLE               = -20;
    /// <summary>
    /// Win32 extended styles: mouse input passes through the window, it is not activated when shown
    /// or clicked, and as a tool window it stays off the taskbar.
    /// </summary>
    private const int  WS_EX_TRANSPARENT          = 0x00000020;
    private const int  WS_EX_NOACTIVATE           = 0x08000000;
    private const int  WS_EX_TOOLWINDOW           = 0x00000080;
    private static readonly IntPtr HWND_TOPMOST   = new(-1);
    private const uint SWP_NOMOVE                 = 0x0002;
    private const uint SWP_NOSIZE                 = 0x0001;
    private const uint SWP_NOACTIVATE             = 0x0010;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int nIndex);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int nIndex, int dwNewLong);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndAfter,
        int x, int y, int cx, int cy, uint flags);

    // ── State ─────────────────────────────────────────────────────────────
    private const int AutoDismissSeconds = 3;

    private readonly DateTime     _showTime;
    /// <summary>
    /// Polls every 50 ms; dismissal is measured against _showTime, not by counting ticks.
    /// </summary>
    private readonly DispatcherTimer _countdown = new()
        { Interval = TimeSpan.FromMilliseconds(50) };
    private IntPtr _hwnd;
    private bool   _closing;

    public AdminToastWindow(string message, bool isError)
    {
        InitializeComponent();

        MsgText.Text = message;
        // Taken in the constructor, so the three seconds include the time until Loaded fires.
        _showTime    = DateTime.Now;

        var accent   = isError
            ? Color.FromRgb(0xFF, 0x47, 0x57)
            : Color.FromRgb(0x2E, 0xD5, 0x73);
        var brush    = new SolidColorBrush(accent);

        RootBorder.BorderBrush  = brush;
        TitleText.Foreground    = brush;
        TitleText.Text          = isError ? "✖ Error" : "✔ Done";

        if (RootBorder.Effect is DropShadowEffect glow)
            glow.Color = accent;

        SourceInitialized += OnSourceInitialized;
        Loaded            += OnLoaded;
        _countdown.Tick   += OnCountdownTick;
    }

    // ── Window lifecycle ───────────────────────────────────────────────────

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The handle exists only from SourceInitialized onward, so the styles are applied here
        // rather than in the constructor.
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var ex = GetWindowLong(_hwnd, GWL_EXSTYLE);
        // OR-ing keeps the existing styles; with NOMOVE and NOSIZE, SetWindowPos ignores the zero
        // position and size and changes only the z-order.
        SetWindowLong(_hwnd, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        AdminToastManager.Register(this);
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
        _countdown.Start();
    }

    private void OnCountdownTick(object? sender, EventArgs e)
    {
        if ((DateTime.Now - _showTime).TotalSeconds >= AutoDismissSeconds)
        {
            _countdown.Stop();
            FadeOut();
        }
    }

    private void FadeOut()
    {
        // Lets only one fade-out run, so Close is requested once.
        if (_closing) return;
        _closing = true;
        _countdown.Stop();

        var anim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
        // Close runs only after the 300 ms fade finishes.
        anim.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, anim);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the timer on every close path and removes the toast from the manager it joined in
        // OnLoaded.
        _countdown.Stop();
        AdminToastManager.Unregister(this);
        base.OnClosed(e);
    }
}
