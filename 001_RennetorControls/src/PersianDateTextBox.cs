/*
 * Formats a nullable date into a fixed ten-character "YYYY/MM/DD" Solar-calendar mask and lets the
 * user change it only by overtyping digits in place. Key and text-input handlers keep the caret
 * off the slash positions 4 and 7. After each digit, TryCommit asks CalendarHelper to parse the
 * whole text and, on success, writes SelectedDate and raises SelectedDateChanged. The
 * _suppressTextSync flag stops that write from rebuilding the text through the property callback.
 * Setting SelectedDate from outside does rebuild the text, and the foreground switches to the
 * placeholder brush while the text is exactly the empty mask.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Shared.Models;

namespace Rennetor.Controls;

/// <summary>
/// A TextBox for a <see cref="DateTime"/> in the Persian (Solar) calendar as an
/// overtyping mask: "YYYY/MM/DD", entered left to right. Digits overtype the
/// current position and the caret skips the slash separators. The value is
/// committed once the text parses as a date, and then SelectedDateChanged fires.
/// </summary>
public class PersianDateTextBox : TextBox
{
    public DateTime? SelectedDate
    {
        get => (DateTime?)GetValue(SelectedDateProperty);
        set => SetValue(SelectedDateProperty, value);
    }

    public static readonly DependencyProperty SelectedDateProperty =
        DependencyProperty.Register(nameof(SelectedDate), typeof(DateTime?), typeof(PersianDateTextBox),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedDateChanged));

    public static readonly RoutedEvent SelectedDateChangedEvent =
        EventManager.RegisterRoutedEvent(nameof(SelectedDateChanged), RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(PersianDateTextBox));

    public event RoutedEventHandler SelectedDateChanged
    {
        add => AddHandler(SelectedDateChangedEvent, value);
        remove => RemoveHandler(SelectedDateChangedEvent, value);
    }

    public static readonly DependencyProperty PlaceholderForegroundProperty =
        DependencyProperty.Register(nameof(PlaceholderForeground), typeof(Brush), typeof(PersianDateTextBox),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0xA2, 0x9F, 0xBD))));

    public Brush PlaceholderForeground
    {
        get => (Brush)GetValue(PlaceholderForegroundProperty);
        set => SetValue(PlaceholderForegroundProperty, value);
    }

    private const int MaskLength = 10; // "YYYY/MM/DD"
    private const string PlaceholderMask = "----/--/--";
    /// <summary>
    /// Holds the normal text brush, captured on Loaded or template application; until then
    /// UpdateForeground does nothing.
    /// </summary>
    private Brush? _dateForeground;
    /// <summary>
    /// Set around the internal write of SelectedDate so OnSelectedDateChanged leaves the typed text
    /// as it is.
    /// </summary>
    private bool _suppressTextSync;

    public PersianDateTextBox()
    {
        MaxLength = MaskLength;
        FlowDirection = FlowDirection.LeftToRight; // forced LTR layout
        TextAlignment = TextAlignment.Center;
        Text = BuildMask(null);

        PreviewTextInput += OnPreviewTextInput;
        PreviewKeyDown += OnPreviewKeyDown;
        // Each focus puts the caret at the start, so typing always begins with the year.
        GotKeyboardFocus += (_, _) => CaretIndex = 0;
        Loaded += (_, _) =>
        {
            if (_dateForeground is null)
                _dateForeground = Foreground;
            UpdateForeground();
        };
        TextChanged += (_, _) => UpdateForeground();

        // The mask must stay pure digits/slashes, so clipboard text is refused.
        CommandManager.AddPreviewCanExecuteHandler(this, (s, e) =>
        {
            if (e.Command == ApplicationCommands.Paste || e.Command == ApplicationCommands.Cut)
            {
                e.CanExecute = false;
                e.Handled = true;
            }
        });
    }

    private static bool IsSlash(int index) => index == 4 || index == 7;

    private static int SkipSlashForward(int index) =>
        IsSlash(index) ? index + 1 : index;

    /// <summary>
    /// Steps the caret left, hopping over a slash: from 5, previous is 4 (a slash), so it returns
    /// 3; from 0 it stays at 0 through Math.Max.
    /// </summary>
    private static int SkipSlashBackward(int index)
    {
        var previous = index - 1;
        if (previous >= 0 && IsSlash(previous))
            previous--;
        return Math.Max(previous, 0);
    }

    private static string BuildMask(DateTime? date)
    {
        // A null date yields the all-dash placeholder, which UpdateForeground recognises by exact
        // string equality.
        return date is { } value
            ? CalendarHelper.FormatDate(value, "Solar", "")
            : PlaceholderMask;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (_dateForeground is null)
            _dateForeground = Foreground;
        UpdateForeground();
    }

    private void UpdateForeground()
    {
        if (_dateForeground is null)
            return;
        // Any overtyped digit makes the text differ from the placeholder, so it switches back to
        // the normal brush.
        Foreground = Text == PlaceholderMask
            ? PlaceholderForeground
            : _dateForeground;
    }

    private static void OnSelectedDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Runs for any change of SelectedDate, including a binding update; when the value becomes
        // null the text resets to the dash mask.
        var box = (PersianDateTextBox)d;
        if (box._suppressTextSync)
            return;
        box.Text = BuildMask((DateTime?)e.NewValue);
        box.UpdateForeground();
    }

    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = true; // only the mask keys below change the text
        if (e.Text.Length != 1 || !char.IsDigit(e.Text[0]))
            return;

        // If the caret sits on a slash, the digit goes one place to the right: caret 4 writes
        // index 5. At the end (caret 10) the digit is dropped.
        var position = SkipSlashForward(CaretIndex);
        if (position >= MaskLength)
            return;

        var chars = Text.ToCharArray();
        chars[position] = e.Text[0];
        _suppressTextSync = true;
        Text = new string(chars);
        _suppressTextSync = false;

        // After writing index 3, the caret becomes SkipSlashForward(4) = 5, past the slash.
        CaretIndex = Math.Min(SkipSlashForward(position + 1), MaskLength);
        TryCommit();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Left:
            // Backspace only moves the caret left and erases nothing; the old digit stays until it
            // is overtyped.
            case Key.Back:
                CaretIndex = SkipSlashBackward(CaretIndex);
                e.Handled = true;
                break;
            case Key.Right:
                CaretIndex = Math.Min(SkipSlashForward(CaretIndex + 1), MaskLength);
                e.Handled = true;
                break;
            case Key.Home:
                CaretIndex = 0;
                e.Handled = true;
                break;
            case Key.End:
                CaretIndex = MaskLength;
                e.Handled = true;
                break;
            case Key.Delete:
                e.Handled = true; // deleting would disturb the mask
                break;
        }
    }

    private void TryCommit()
    {
        // While parsing fails, for example while dashes remain, SelectedDate keeps its previous
        // value.
        if (!CalendarHelper.TryParseDate(Text, "Solar", out var parsed))
            return;
        _suppressTextSync = true;
        SelectedDate = parsed;
        _suppressTextSync = false;
        // The event is raised only from here, after a successful parse of typed input, and not
        // when SelectedDate is set from outside.
        RaiseEvent(new RoutedEventArgs(SelectedDateChangedEvent, this));
    }
}
