/*
 * Employee settings panel that reloads its controls from MainViewModel each time it becomes
 * visible: the auto-login and resolution override states, the display mode list, server host, port
 * and device number. Auto-login and resolution overrides are stored through the view model, and
 * unchecking either box clears its override. A chosen resolution is applied right away and kept
 * only if a confirmation dialog confirms it; otherwise the earlier mode is reapplied. Connection
 * settings are checked, saved, and then a new connection is started.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Rennetor.Client.ViewModels;

namespace Rennetor.Client.Views;

public partial class EmployeePanelView
{
    public EmployeePanelView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) =>
        {
            // Only a change to visible reloads the controls, so any unsaved edits from an earlier
            // showing are replaced by the view model's values.
            if (!(bool)e.NewValue) return;
            if (DataContext is not MainViewModel vm) return;
            EmpAutoLoginEnabled.IsChecked = vm.HasAutoLoginOverride;
            EmpResolutionEnabled.IsChecked = vm.HasResolutionOverride;
            PopulateResolutionList(vm);
            EmpServerIP.Text     = vm.ServerHost;
            EmpServerPort.Text   = vm.ServerPort.ToString();
            EmpDeviceId.Text     = vm.ComputerNumber.ToString();
        };
    }

    private void EmpAutoLoginEnabled_Changed(object sender, RoutedEventArgs e)
    {
        // Only unchecking does anything here. Checking the box saves nothing, because saving
        // happens in EmpAutoLogin_Click.
        if (EmpAutoLoginEnabled.IsChecked == false &&
            DataContext is MainViewModel vm)
        {
            vm.ClearAutoLoginOverride();
            EmpAutoLoginUser.Clear();
            EmpAutoLoginPwd.Clear();
        }
    }

    private void EmpAutoLogin_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var user = EmpAutoLoginUser.Text.Trim();
        var pwd  = EmpAutoLoginPwd.Password;
        // A blank user name returns without saving, and the typed fields are left as they are.
        if (string.IsNullOrWhiteSpace(user)) return;
        vm.SaveAutoLoginOverride(user, pwd);
        EmpAutoLoginEnabled.IsChecked = true;
        // The credentials are cleared from the controls once they have been handed to the view
        // model.
        EmpAutoLoginUser.Clear();
        EmpAutoLoginPwd.Clear();
    }

    private void PopulateResolutionList(MainViewModel vm)
    {
        // The list is rebuilt on each showing. A saved override is selected only if a mode matches
        // its width, height and refresh rate exactly; otherwise FirstOrDefault returns null and
        // nothing is selected.
        var modes = App.GetValidDisplayModes()
            .Select(m => new DisplayModeItem(m.Width, m.Height, m.RefreshRate))
            .ToList();
        EmpResolutionList.ItemsSource = modes;
        if (vm.HasResolutionOverride)
        {
            EmpResolutionList.SelectedItem = modes.FirstOrDefault(m =>
                m.Width == vm.OverrideResolutionWidth &&
                m.Height == vm.OverrideResolutionHeight &&
                m.RefreshRate == vm.OverrideRefreshRate);
        }
    }

    private void EmpResolutionEnabled_Changed(object sender, RoutedEventArgs e)
    {
        if (EmpResolutionEnabled.IsChecked == false &&
            DataContext is MainViewModel vm)
        {
            vm.ClearResolutionOverride();
        }
    }

    private void EmpResolution_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (EmpResolutionList.SelectedItem is not DisplayModeItem mode) return;

        // Captured before the preview so it can be reapplied if the change is rejected.
        var original = App.GetCurrentDisplayMode();

        // Preview the selection
        App.ApplyDisplayMode(mode.Width, mode.Height, mode.RefreshRate);

        // Show confirmation countdown
        var confirm = new ResolutionConfirmWindow(mode.Width, mode.Height, mode.RefreshRate);
        // ShowDialog blocks until the dialog closes, and its Confirmed flag decides the outcome.
        confirm.ShowDialog();

        // On rejection the original mode is reapplied only when its width and height are positive,
        // so a 0×0 reading leaves the previewed mode in place.
        if (confirm.Confirmed)
        {
            // Save as employee override
            vm.SaveResolutionOverride(mode.Width, mode.Height, mode.RefreshRate);
            EmpResolutionEnabled.IsChecked = true;
        }
        else
        {
            // Restore original resolution
            if (original.Width > 0 && original.Height > 0)
                App.ApplyDisplayMode(original.Width, original.Height, original.RefreshRate);
        }
    }

    private void NumericOnly_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Only digits pass, so signs and separators cannot be typed.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private async void EmpConnectionSave_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;

        var host = EmpServerIP.Text.Trim();
        if (string.IsNullOrEmpty(host)) return;
        // The port must be 1 to 65535 and the device number at least 1. For example, "70000"
        // returns silently with nothing saved.
        if (!int.TryParse(EmpServerPort.Text, out var port) || port is < 1 or > 65535) return;
        if (!int.TryParse(EmpDeviceId.Text, out var deviceId) || deviceId < 1) return;

        // Nothing is assigned until host, port and device number have all been checked.
        vm.ServerHost = host;
        vm.ServerPort = port;
        vm.ComputerNumber = deviceId;
        vm.SaveConfig();
        // SaveConfig runs before ConnectAsync, so the new values are stored before the connection
        // attempt starts.
        await vm.ConnectAsync();
    }
}
