/*
 * Builds, in code, a borderless booking window where a member picks one or more computers, a date
 * in the current calendar system, a start time, a duration and optional notes, then sends the
 * request. The constructor assembles every control and wires a local UpdateStartTip, which
 * reparses the date and start boxes on each edit to show how far away the chosen start is. The
 * submit handler checks the fields in a fixed order and stops at the first failure with a red
 * status line. When every check passes, it awaits client.RequestBookingAsync, shows a toast and
 * closes the window. Small static helpers build styled labels and inputs, show status text and
 * pluralise counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Rennetor.Client.Services;
using Rennetor.Shared.Models;

namespace Rennetor.Client.Dialogs;

public class ClientBookingDialog : Window
{
    // computerNames is a dictionary of {computerNumber: displayName}.
    // When null or empty, the dialog falls back to "PC-01", "PC-02", ... using totalComputers as the cap.
    public ClientBookingDialog(int memberId, string memberName, int computerNumber, int totalComputers,
                               Dictionary<int, string>? computerNames, ClientService client)
    {
        // The width is fixed and the height follows the content, so the window grows when the
        // hidden status line appears.
        Width = 400; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // WPF only allows AllowsTransparency with WindowStyle.None, and the transparent background
        // lets the rounded Border built at the end act as the visible frame.
        WindowStyle = System.Windows.WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Owner = Application.Current?.MainWindow;

        var panel = new StackPanel { Margin = new Thickness(28, 28, 28, 28) };

        panel.Children.Add(new TextBlock { Text = "Book a Seat", Foreground = Brushes2.B("Accent1"), FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(new TextBlock { Text = "Request will be sent to admin for approval.", Foreground = Brushes2.B("TextMid"), FontSize = 11, Margin = new Thickness(0, 0, 0, 16) });

        // computer multi-select (checkboxes inside a scrollable list)
        panel.Children.Add(Lbl("Computers (select one or more)"));

        // Pairs each checkbox with its computer number, so the submit handler reads the selection
        // without parsing the labels.
        var checkBoxes = new List<(int number, CheckBox cb)>();
        var checkPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 0) };

        // Build the list of computers to show — prefer provided names, otherwise PC-NN fallbacks
        var listItems = new List<(int number, string label)>();
        // Only the keys in the dictionary are listed in this branch, and totalComputers is
        // ignored.
        if (computerNames != null && computerNames.Count > 0)
        {
            foreach (var kv in computerNames)
            {
                // A computer without a name is shown as its PC number.
                var label = string.IsNullOrWhiteSpace(kv.Value) ? $"PC-{kv.Key:D2}" : kv.Value;
                listItems.Add((kv.Key, label));
            }
            // Sorting by number gives a stable display order. For example, {3:"B", 1:"A"} lists A
            // first, then B.
            listItems.Sort((a, b) => a.number.CompareTo(b.number));
        }
        else
        {
            // Math.Max keeps at least one entry, so a total of 0 or less still lists PC-01. D2
            // pads single digits: 7 becomes PC-07, and 12 stays PC-12.
            var max = Math.Max(totalComputers, 1);
            for (int i = 1; i <= max; i++) listItems.Add((i, $"PC-{i:D2}"));
        }

        foreach (var item in listItems)
        {
            var num = item.number;
            var cb = new CheckBox
            {
                Content    = item.label,
                IsChecked  = (num == computerNumber),
                Foreground = Brushes2.B("Accent1"),
                Padding    = new Thickness(4, 3, 4, 3),
                Cursor     = Cursors.Hand
            };
            checkBoxes.Add((num, cb));
            checkPanel.Children.Add(cb);
        }

        // The list is capped at 140 units tall, and a scroll bar appears only when the entries
        // overflow that.
        var checkScroll = new ScrollViewer
        {
            Content = checkPanel,
            MaxHeight = 140,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 0, 12)
        };

        // Border so the scroll area looks like a real input list
        var checkBorder = new Border
        {
            Background      = Brushes2.B("BgBase"),
            BorderBrush     = Brushes2.B("BorderSteel"),
            BorderThickness = new Thickness(1),
            Child           = checkScroll
        };
        panel.Children.Add(checkBorder);

        // ── Date ──────────────────────────────────────────────────────────────
        var calSystem = CalendarHelper.Current;
        // The hint, the default text and the later TryParseDate calls all use the same calSystem,
        // so the prefilled date parses back under the same rules.
        var hint      = CalendarHelper.GetFormatHint(calSystem);
        var today     = CalendarHelper.FormatDate(DateTime.Today, calSystem);

        panel.Children.Add(Lbl($"Date  ({hint})"));
        var dateBox = Inp(today);
        dateBox.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(dateBox);

        // ── Start time + duration (H:MM) ──────────────────────────────────────
        var defaultStart = DateTime.Now;
        var defaultDur   = TimeSpan.FromHours(2);

        var durRow = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        durRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        durRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        durRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var startCol = new StackPanel();
        startCol.Children.Add(Lbl("Start (HH:mm)"));
        var startBox = Inp(defaultStart.ToString("HH:mm"));
        startCol.Children.Add(startBox);
        Grid.SetColumn(startCol, 0);

        var durCol = new StackPanel();
        durCol.Children.Add(Lbl("Duration (H:MM)"));

        var durSubRow = new Grid();
        durSubRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        durSubRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        durSubRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // A two-hour default gives "2" in the hours box and "00" in the minutes box, because
        // Minutes is padded to two digits.
        var durHoursBox = Inp(((int)defaultDur.TotalHours).ToString());
        var durMinutesBox = Inp(defaultDur.Minutes.ToString("D2"));
        var sep = new TextBlock { Text = ":", Foreground = Brushes.White, FontWeight = FontWeights.Bold, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };

        Grid.SetColumn(durHoursBox, 0);
        Grid.SetColumn(sep, 1);
        Grid.SetColumn(durMinutesBox, 2);

        durSubRow.Children.Add(durHoursBox);
        durSubRow.Children.Add(sep);
        durSubRow.Children.Add(durMinutesBox);

        durCol.Children.Add(durSubRow);
        Grid.SetColumn(durCol, 2);

        durRow.Children.Add(startCol);
        durRow.Children.Add(durCol);
        panel.Children.Add(durRow);

        // hint under start and duration: "In X days, Y hours" — refreshed when date or start changes
        var startTip = new TextBlock { FontSize = 10, Foreground = Brushes2.B("TextMid"), Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(startTip);

        // A local function, so it captures the date, start and tip controls without fields.
        void UpdateStartTip()
        {
            // Show how soon the picked start time is, or clear the hint when it can't be parsed.
            if (!CalendarHelper.TryParseDate(dateBox.Text, calSystem, out var d) ||
                !TimeSpan.TryParse(startBox.Text, out var tod))
            {
                startTip.Text = "";
                return;
            }
            // Adds the time of day to the parsed date. For example, the 10th plus 14:30 gives the
            // 10th at 14:30.
            var target = d + tod;
            var delta  = target - DateTime.Now;
            if (delta.TotalSeconds < 0)
            {
                startTip.Text = "This start time is in the past.";
                startTip.Foreground = Brushes2.B("Danger");
                return;
            }
            startTip.Foreground = Brushes2.B("TextMid");
            // These are the components of the span, not totals. A gap of 1d 3h 20m shows "In 1
            // day, 3 hours" because minutes are dropped once days are present. A gap of 0d 0h 45m
            // shows "In 45 minutes", and anything under a minute shows "Starting now".
            var days  = delta.Days;
            var hours = delta.Hours;
            var mins  = delta.Minutes;
            var parts = new System.Collections.Generic.List<string>();
            if (days  > 0) parts.Add(Plural(days, "day"));
            if (hours > 0) parts.Add(Plural(hours, "hour"));
            if (days == 0 && mins > 0) parts.Add(Plural(mins, "minute"));
            startTip.Text = parts.Count == 0 ? "Starting now" : "In " + string.Join(", ", parts);
        }
        // Either edit refreshes the hint, and the direct call fills it before the first keystroke.
        dateBox.TextChanged  += (_, _) => UpdateStartTip();
        startBox.TextChanged += (_, _) => UpdateStartTip();
        UpdateStartTip();

        // Notes
        panel.Children.Add(Lbl("Notes (optional)"));
        var notesBox = new TextBox
        {
            Height               = 60,
            TextWrapping         = TextWrapping.Wrap,
            AcceptsReturn        = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background           = Brushes2.B("BgWindow"),
            Foreground           = Brushes.White,
            BorderBrush          = Brushes2.B("BorderSteel"),
            Padding              = new Thickness(8, 6, 8, 6),
            Margin               = new Thickness(0, 0, 0, 16)
        };
        panel.Children.Add(notesBox);

        // Stays collapsed until SetStatus first makes it visible.
        var status = new TextBlock { FontSize = 11, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
        panel.Children.Add(status);

        // Buttons
        var btnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancel = DialogButtons.Ghost("Cancel");
        cancel.Margin = new Thickness(0, 0, 8, 0);
        cancel.Click += (_, _) => Close();
        var submit = DialogButtons.Primary("Request");
        submit.Click += async (_, _) =>
        {
            // collect checked computers
            var selectedComputers = checkBoxes
                .Where(x => x.cb.IsChecked == true)
                .Select(x => x.number)
                .ToList();

            // The checks run in this order and return at the first failure, so only one message
            // shows at a time.
            if (selectedComputers.Count == 0)
            {
                SetStatus(status, "Select at least one computer.", false); return;
            }
            if (!CalendarHelper.TryParseDate(dateBox.Text, calSystem, out var date))
            {
                SetStatus(status, $"Invalid date. Use format: {hint}", false); return;
            }
            if (!TimeSpan.TryParse(startBox.Text, out var startTod))
            {
                SetStatus(status, "Invalid start time.", false); return;
            }
            if (!int.TryParse(durHoursBox.Text, out var durH) || durH < 0)
            {
                SetStatus(status, "Invalid duration hours.", false); return;
            }
            // Minutes must be 0 to 59, while hours only need to be zero or more.
            if (!int.TryParse(durMinutesBox.Text, out var durM) || durM < 0 || durM > 59)
            {
                SetStatus(status, "Invalid duration minutes.", false); return;
            }
            var dur = new TimeSpan(durH, durM, 0);
            // Both fields can be valid on their own yet add up to 0:00, which is rejected here.
            if (dur <= TimeSpan.Zero)
            {
                SetStatus(status, "Duration must be greater than zero.", false); return;
            }

            var start = date.Add(startTod);
            // The start is compared with the clock at click time, not at the time the dialog
            // opened.
            if (start < DateTime.Now)
            {
                SetStatus(status, "Start time cannot be in the past.", false); return;
            }

            // The end time may fall on a later day. For example, 23:00 plus 2:30 ends at 01:30 the
            // next day.
            var end   = start + dur;
            // Whitespace-only notes are sent as null, and any other notes are trimmed.
            var notes = string.IsNullOrWhiteSpace(notesBox.Text) ? null : notesBox.Text.Trim();

            // Disabled before the await so a second click cannot send a duplicate request while
            // the first is pending.
            submit.IsEnabled = false;
            await client.RequestBookingAsync(memberId, memberName, selectedComputers, start, end, notes);
            // The toast and the close happen only after the request call has completed.
            new MessageToastWindow(Strings2.S("Str.Toast.BookingSent"), Strings2.S("Str.Toast.BookingTitle")).Show();
            Close();
        };

        btnRow.Children.Add(cancel);
        btnRow.Children.Add(submit);
        panel.Children.Add(btnRow);

        Content = new Border
        {
            Background      = Brushes2.B("SurfaceCard"),
            BorderBrush     = Brushes2.B("Accent1"),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(14),
            Child           = panel
        };

        // Gives the borderless window, which has no title-bar close button, a keyboard way to
        // dismiss it.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    static TextBlock Lbl(string t) => new TextBlock
    {
        Text       = t,
        Foreground = Brushes2.B("TextMid"),
        FontSize   = 11,
        Margin     = new Thickness(0, 0, 0, 4)
    };

    static TextBox Inp(string val) => new TextBox
    {
        Text        = val,
        Background  = Brushes2.B("BgWindow"),
        Foreground  = Brushes.White,
        BorderBrush = Brushes2.B("BorderSteel"),
        Padding     = new Thickness(8, 6, 8, 6)
    };

    /// <summary>
    /// Makes the status line visible and colours it green for success or red for failure.
    /// </summary>
    static void SetStatus(TextBlock tb, string msg, bool ok)
    {
        tb.Text       = msg;
        tb.Foreground = ok ? Brushes2.B("Success") : Brushes2.B("Danger");
        tb.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Adds "s" except when n is exactly 1, so 1 gives "1 day", 3 gives "3 days" and 0 gives "0
    /// days".
    /// </summary>
    internal static string Plural(int n, string unit) => $"{n} {unit}{(n == 1 ? "" : "s")}";
}
