using System.Windows;
using System.Windows.Input;

using Rennetor.Admin.Services;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Windows;

/// <summary>
/// Modal that lets an admin type a Username and Password manually.
/// Returns DialogResult = true when the member has been created.
/// </summary>
public partial class NewMemberWindow : Window
{
    private readonly AdminService _svc;

    public NewMemberWindow(AdminService svc, IEnumerable<UserGroup>? userGroups = null)
    {
        InitializeComponent();
        _svc = svc;

        // Show only real (non-Guest) groups in the type dropdown
        var groups = (userGroups ?? Enumerable.Empty<UserGroup>())
            .Where(g => g.Name != "Guest").ToList();

        CmbType.ItemsSource = groups;
        if (groups.Count > 0) CmbType.SelectedIndex = 0;

        TxtUsername.Focus();

        ApplyCalendarVisibility(CalendarHelper.Current);

        // React to calendar switches while the modal is open
        CalendarHelper.CalendarChanged += OnCalendarChanged;
        // The handler is attached to a static event, which would keep this window referenced after
        // it closes unless it is detached here.
        Closed += (_, _) => CalendarHelper.CalendarChanged -= OnCalendarChanged;
    }

    private void OnCalendarChanged(string cal)
    {
        // May be raised from any thread — marshal back to the UI thread
        Dispatcher.Invoke(() => ApplyCalendarVisibility(cal));
    }

    // ── Calendar-aware date field ──────────────────────────────────────────────

    private void ApplyCalendarVisibility(string cal)
    {
        bool solar = cal == "Solar";
        // Capture the date before toggling visibility so it can be written to both pickers and
        // survive the switch.
        var current = GetBirthDate();

        DpBirthDate.Visibility  = solar ? Visibility.Collapsed : Visibility.Visible;
        PdpBirthDate.Visibility = solar ? Visibility.Visible : Visibility.Collapsed;

        if (current.HasValue)
            SetBirthDate(current.Value);
    }

    /// <summary>Returns the Gregorian birth date regardless of which picker is active.</summary>
    private DateTime? GetBirthDate()
    {
        return CalendarHelper.Current == "Solar"
            ? PdpBirthDate.SelectedDate
            : DpBirthDate.SelectedDate;
    }

    /// <summary>Sets the birth date on both pickers so switching back preserves the value.</summary>
    private void SetBirthDate(DateTime date)
    {
        DpBirthDate.SelectedDate  = date;
        PdpBirthDate.SelectedDate = date;
    }

    private async void BtnCreate_Click(object sender, RoutedEventArgs e)
    {
        string username = TxtUsername.Text.Trim();

        if (string.IsNullOrWhiteSpace(username))
        {
            AdminToast.Show("Username is required.", isError: true);
            TxtUsername.Focus();
            return;
        }

        bool   quickOn  = ChkQuick.IsChecked == true;
        // In Quick Mode the password is still passed along, even if it is empty.
        string password = TxtPassword.Password;

        if (!quickOn && string.IsNullOrWhiteSpace(password))
        {
            AdminToast.Show("Password is required (or enable Quick Mode).", isError: true);
            TxtPassword.Focus();
            return;
        }

        // With no group selected (for example, when every group was Guest), 0 is sent as the type
        // id.
        int    typeId    = (CmbType.SelectedItem as UserGroup)?.Id ?? 0;
        var    bd        = GetBirthDate();
        // The date is sent as ISO text in the Gregorian calendar, e.g. 1990-03-07, or null when no
        // date was picked.
        string? birthStr = bd.HasValue ? bd.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null;

        // Disabled before the await so a second click or Enter cannot submit the same member
        // twice.
        BtnCreate.IsEnabled = false;
        await _svc.AddMemberAsync(username, password,
            TxtFullName.Text.Trim(), TxtPhone.Text.Trim(),
            0, typeId, firstLoginOnly: quickOn, birthDate: birthStr);

        // Setting DialogResult on a modal closes it. This line is reached only after
        // AddMemberAsync completes, and skipped when Escape closed the dialog meanwhile.
        if (IsVisible) DialogResult = true;
    }

    /// <summary>
    /// Setting DialogResult to false closes the modal without creating a member.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    // Disable password box when Quick Mode is on (not needed)
    private void ChkQuick_Checked  (object sender, RoutedEventArgs e) => TxtPassword.IsEnabled = false;
    private void ChkQuick_Unchecked(object sender, RoutedEventArgs e) => TxtPassword.IsEnabled = true;

    // Escape closes the dialog without creating a member
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) DialogResult = false;
    }

    // Phone field — digits and '+' only
    private void PhoneOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // The check runs on each typed fragment, so '+' is accepted at any position, not only at
        // the start.
        e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^[\d\+]+$");
    }
}
