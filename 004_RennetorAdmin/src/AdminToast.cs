using System.Collections.ObjectModel;
using System.Windows;

namespace Rennetor.Admin;

/// <summary>Кратковременное сообщение-подтверждение действия (тост).
/// Каждый тост — свое окно AdminToastWindow; AdminToastManager складывает их
/// аккордеоном снизу с анимацией. Параллельно копит историю в History.</summary>
internal static class AdminToast
{
    /// <summary>
    /// History keeps the newest entry at index 0 and never more than MaxHistory entries; older ones
    /// drop off the end.
    /// </summary>
    private const int MaxHistory = 30;

    public static ObservableCollection<ToastLogEntry> History { get; } = new();

    private static string _lastMsg = "";
    private static bool _lastIsError;
    private static DateTime _lastShown = DateTime.MinValue;

    public static void Show(string message, bool isError = false)
    {
        var now = DateTime.Now;
        // The same message with the same error flag repeated within 600 ms is dropped, so a double
        // click or a repeated call shows one toast. The check runs on the caller's thread, before
        // the dispatcher hop.
        if (message == _lastMsg && isError == _lastIsError && (now - _lastShown).TotalMilliseconds < 600)
            return;
        _lastMsg = message;
        _lastIsError = isError;
        _lastShown = now;

        // History is bound to the UI and each toast is a window, so both are touched only on the
        // dispatcher thread. With no Application the whole call does nothing.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            History.Insert(0, new ToastLogEntry { Message = message, IsError = isError, Time = now });
            // The while loop trims the list back to MaxHistory, even if it grew past the limit
            // some other way.
            while (History.Count > MaxHistory)
                History.RemoveAt(History.Count - 1);
            new Windows.AdminToastWindow(message, isError).Show();
        });
    }
}

internal sealed class ToastLogEntry
{
    public string Message { get; init; } = "";
    public bool IsError { get; init; }
    public DateTime Time { get; init; }

    /// <summary>
    /// "HH:mm" is a 24-hour time with no date, so entries from different days look alike.
    /// </summary>
    public string ShortTime => Time.ToString("HH:mm");
    public string Accent => IsError ? "#FF5470" : "#2BE08B";
}

/// <summary>Аккордеон тостов: все активные окна стопкой от нижнего правого угла,
/// каждый последующий — выше предыдущего с зазором 8 px. Когда нижний уезжает
/// (исчезает), оставшиеся плавно встают на освободившееся место.</summary>
internal static class AdminToastManager
{
    private const double BottomMargin = 24;
    private const double Gap = 8;

    /// <summary>
    /// The order of _active is the stacking order: the last item sits at the bottom, and earlier
    /// ones are placed above it.
    /// </summary>
    private static readonly List<Windows.AdminToastWindow> _active = new();

    public static void Register(Windows.AdminToastWindow w)
    {
        _active.Add(w);
        // Новое окно ставим на его позицию сразу, без анимации.
        Reposition(animateAll: true, snap: w);
    }

    public static void Unregister(Windows.AdminToastWindow w)
    {
        _active.Remove(w);
        Reposition(animateAll: true, snap: null);
    }

    /// <summary>
    /// The stack is rebuilt from the bottom up, starting with the last window. Each window's top is
    /// the previous top minus Gap. Example: a work area bottom of 1040, height 80, gives top 936
    /// (1040 - 24 - 80), and the next window's bottom is at 928.
    /// </summary>
    private static void Reposition(bool animateAll, Windows.AdminToastWindow? snap)
    {
        var area = SystemParameters.WorkArea;
        var y = area.Bottom - BottomMargin;
        var rightX = area.Right - BottomMargin;

        // Для каждого активного окна выставляем Top/Left так, чтобы стопка
        // выросла снизу вверх с зазором Gap.
        for (var i = _active.Count - 1; i >= 0; i--)
        {
            var w = _active[i];
            // ActualHeight and ActualWidth are only real after layout. A window that is not
            // measured yet counts as 0 high, and the next one lands on top of it.
            var h = w.ActualHeight;
            var top = y - h;
            var left = rightX - w.ActualWidth;

            if (ReferenceEquals(w, snap))
                SnapTo(w, top, left);
            else if (animateAll)
                AnimateTo(w, top, left);
            y = top - Gap;
        }
    }

    private static void SnapTo(Window w, double top, double left)
    {
        // The running animation is removed first, otherwise it would keep overriding the local Top
        // and Left values that are set next.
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
        // Moves under half a pixel are skipped so that repositioning does not start animations
        // that do nothing.
        if (Math.Abs(from - to) < 0.5) return;
        var anim = new System.Windows.Media.Animation.DoubleAnimation(from, to, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
            // По завершении анимация снимается, конечная позиция выставляется локальным значением.
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop,
        };
        // FillBehavior.Stop makes the property fall back to its base value, so the target is
        // written back locally. Without this the window would jump to where it was before.
        anim.Completed += (_, _) =>
        {
            w.BeginAnimation(prop, null);
            if (prop == Window.TopProperty) w.Top = to;
            if (prop == Window.LeftProperty) w.Left = to;
        };
        w.BeginAnimation(prop, anim);
    }
}
