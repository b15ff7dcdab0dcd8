/*
 * Shows message toasts stacked at the bottom right of the work area, each fading out after 20
 * seconds behind a shrinking countdown bar, optionally with a reply box. Each MessageToastWindow
 * registers with the static MessageToastManager once loaded and unregisters when closed. Every
 * change recomputes positions from the newest toast upward, snapping a newcomer into place and
 * animating the rest. Toasts are non-activating tool windows, click-through unless they accept a
 * reply, and a half-second timer keeps them topmost except while other popups or the warning
 * overlay are open.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;
using Rennetor.Client.ViewModels;

namespace Rennetor.Client;

/// <summary>
/// Static vertical-stack coordinator: lower toasts slide up when a new one comes
/// in or one goes out. Each toast registers on Loaded and unregisters on Closed.
/// </summary>
internal static class MessageToastManager
{
    /// <summary>
    /// Kept in registration order, so the last entry is the newest and sits lowest on screen.
    /// </summary>
    private static readonly List<MessageToastWindow> _active = new();
    private const double BottomMargin = 64;
    private const double Gap = 8;

    /// <summary>Fired when a new toast becomes visible.</summary>
    internal static event Action? ToastAppeared;

    /// <summary>True while another popup is open — toasts then stop re-asserting topmost.</summary>
    internal static bool PopupsOpen { get; set; }

    public static void Register(MessageToastWindow w)
    {
        _active.Add(w);
        ToastAppeared?.Invoke();
        Reposition(animateAll: true, snap: w);
    }

    public static void Unregister(MessageToastWindow w)
    {
        _active.Remove(w);
        Reposition(animateAll: true, snap: null);
    }

    private static void Reposition(bool animateAll, MessageToastWindow? snap)
    {
        var area = SystemParameters.WorkArea;
        // Worked case: a work-area bottom of 1040 gives y 976. A newest toast 80 tall gets top
        // 896, y moves to 888, and the next toast, 100 tall, gets top 788.
        double y = area.Bottom - BottomMargin;
        double right = area.Right - 24;

        // Newest-first iteration: most recent toast sits at the bottom,
        // earlier toasts stack upward.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            var w = _active[i];
            // Sizes come from ActualHeight and ActualWidth, which are only known after layout, so
            // toasts register on Loaded.
            double top = y - w.ActualHeight;
            double left = right - w.ActualWidth;

            // On Register only the new toast jumps into place while the others glide; on
            // Unregister snap is null, so every remaining toast animates.
            if (ReferenceEquals(w, snap))
                SnapTo(w, top, left);
            else if (animateAll)
                AnimateTo(w, top, left);

            y = top - Gap;
        }
    }

    private static void SnapTo(Window w, double top, double left)
    {
        // Any running animation is cleared first; otherwise it would keep overriding the values
        // set directly below.
        w.BeginAnimation(Window.TopProperty, null);
        w.BeginAnimation(Window.LeftProperty, null);
        w.Top = top;
        w.Left = left;
    }

    private static void AnimateTo(Window w, double top, double left)
    {
        Animate(w, Window.TopProperty, w.Top, top);
        Animate(w, Window.LeftProperty, w.Left, left);
    }

    private static void Animate(Window w, DependencyProperty prop, double from, double to)
    {
        // Moves under half a pixel are skipped, which also leaves any animation already running on
        // that property untouched.
        if (Math.Abs(from - to) < 0.5) return;

        var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop,
        };
        // FillBehavior.Stop drops back to the base value when the animation ends, so the handler
        // removes the animation and writes the target as the new base value.
        anim.Completed += (_, _) =>
        {
            w.BeginAnimation(prop, null);
            if (ReferenceEquals(prop, Window.TopProperty)) w.Top = to;
            if (ReferenceEquals(prop, Window.LeftProperty)) w.Left = to;
        };
        w.BeginAnimation(prop, anim);
    }
}

/// <summary>
/// Toast popup with countdown bar and optional reply box.
/// Non-interactive toasts pass through mouse clicks.
/// </summary>
public partial class MessageToastWindow : Window
{
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int nIndex);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int nIndex, int dwNewLong);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndAfter, int x, int y, int cx, int cy, uint flags);

    private const int AutoDismissSeconds = 20;

    /// <summary>
    /// Lifetime is measured against the wall clock, so delayed timer ticks do not stretch it beyond
    /// AutoDismissSeconds.
    /// </summary>
    private readonly DateTime _showTime;
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly DispatcherTimer _topmost = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private IntPtr _hwnd;
    /// <summary>
    /// Guards FadeOut, so the fade and Close run at most once.
    /// </summary>
    private bool _closing;
    private bool _makeInteractive;
    private int _computerNumber;
    private string _memberName;

    /// <summary>
    /// Overload with no reply box; computer number 0 and an empty member name are passed on.
    /// </summary>
    public MessageToastWindow(string message, string? title = null)
        : this(message, 0, "", false, title) { }

    public MessageToastWindow(string message, int computerNumber, string memberName, bool allowReply, string? title = null)
    {
        InitializeComponent();
        MsgText.Text = message;
        if (title != null) TitleText.Text = title;

        _showTime = DateTime.Now;
        _computerNumber = computerNumber;
        _memberName = memberName;

        // _makeInteractive must be set here, before SourceInitialized, because the click-through
        // style is chosen there.
        if (allowReply)
        {
            ReplyPanel.Visibility = Visibility.Visible;
            _makeInteractive = true;
            SendReplyBtn.Click += OnSendReplyClick;
            ReplyInput.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter) OnSendReplyClick(s!, e);
            };
        }

        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        _countdown.Tick += OnCountdownTick;
        _topmost.Tick += (_, _) =>
        {
            // Topmost is not re-asserted while other popups or the warning overlay are open, so
            // those can stay above the toast.
            if (MessageToastManager.PopupsOpen) return;
            if (WarningOverlayWindow.IsOpen) return;
            if (_hwnd != IntPtr.Zero)
                SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
        };
    }

    /// <summary>
    /// Blank input is ignored. Any exception, including from the cast of the main window's
    /// DataContext, is swallowed, and the panel still switches to the status text.
    /// </summary>
    private async void OnSendReplyClick(object sender, RoutedEventArgs e)
    {
        string response = ReplyInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(response)) return;

        try
        {
            await ((MainViewModel)Application.Current.MainWindow.DataContext)
                .SendMessageReplyAsync(_computerNumber, _memberName, response);
        }
        catch { }

        ReplyPanel.Visibility = Visibility.Collapsed;
        StatusText.Visibility = Visibility.Visible;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        int ex = GetWindowLong(_hwnd, GWL_EXSTYLE);
        // WS_EX_TRANSPARENT lets clicks pass through, WS_EX_NOACTIVATE keeps focus in the current
        // app, and WS_EX_TOOLWINDOW keeps the toast out of the taskbar and Alt+Tab.
        if (!_makeInteractive) ex |= WS_EX_TRANSPARENT;
        SetWindowLong(_hwnd, GWL_EXSTYLE, ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        if (!WarningOverlayWindow.IsOpen)
            SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
        _topmost.Start();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Countdown bar starts at its full 320 width.
        ProgressBar.Width = 320;
        MessageToastManager.Register(this);
        // Fades in to 0.85, the same opacity FadeOut starts from.
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, .85, TimeSpan.FromMilliseconds(150)));
        _countdown.Start();
    }

    private void OnCountdownTick(object? sender, EventArgs e)
    {
        double elapsed = (DateTime.Now - _showTime).TotalSeconds;
        // For example, at 5 seconds remaining is 1 - 5/20 = 0.75 and the bar is 240 wide; past 20
        // seconds it clamps to 0.
        double remaining = Math.Max(0, 1.0 - elapsed / AutoDismissSeconds);
        ProgressBar.Width = 320 * remaining;

        if (elapsed >= AutoDismissSeconds)
        {
            _countdown.Stop();
            FadeOut();
        }
    }

    private void FadeOut()
    {
        if (_closing) return;
        _closing = true;
        _countdown.Stop();
        _topmost.Stop();
        var anim = new DoubleAnimation(.85, 0, TimeSpan.FromMilliseconds(300));
        anim.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, anim);
    }

    protected override void OnClosed(EventArgs e)
    {
        _countdown.Stop();
        _topmost.Stop();
        // Unregistering only here means a toast that closes by any route leaves the stack and the
        // others close the gap.
        MessageToastManager.Unregister(this);
        base.OnClosed(e);
    }
}
