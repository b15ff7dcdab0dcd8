using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Rennetor.Server.ViewModels;
using Rennetor.Shared.Licensing;
using Rennetor.Shared.Models;
using Serilog;

namespace Rennetor.Server;

/// <summary>
/// The operator's window: its DataContext is the MainViewModel, and each tab shows only when the
/// signed-in employee holds its permission. Closing hides it to the tray; the tray's Exit ends the app.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel();
        DataContext = _vm;
        // The password box is not bound, so it is emptied whenever the session signs in or locks.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.IsAuthenticated)) AuthPasswordBox.Clear();
            // After a sign-in the tab left selected may be one the new employee can't see, so the
            // first tab they can see is selected instead.
            if (e.PropertyName == nameof(MainViewModel.IsAuthenticated) && MainTabs.SelectedItem is TabItem { Visibility: not Visibility.Visible })
                MainTabs.SelectedItem = MainTabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Visibility == Visibility.Visible);
        };
    }

    /// <summary>
    /// Called from the licence check-in timer when the licence status changes. A licence over its
    /// device limit drops the newest devices and is checked again; while the licence is not valid
    /// the server is stopped and the licence dialog is shown, and the app ends when no valid
    /// licence is activated, as at start-up.
    /// </summary>
    public void HandleRuntimeLicenseChange(LicenseStatus status)
    {
        Dispatcher.InvokeAsync(async () =>
        {
            Log.Warning("Licence status changed at runtime: {Status}", status);
            if (status == LicenseStatus.DeviceLimitExceeded)
            {
                _vm.EnforceDeviceLimit();
                await _vm.License.ValidateAsync(_vm.Computers.Count);
            }
            _vm.RefreshLicenseDisplay();
            if (_vm.License.Status == LicenseStatus.Valid)
            {
                if (!_vm.IsRunning) _vm.StartCommand.Execute(null);
                return;
            }

            if (_vm.IsRunning) _vm.StopCommand.Execute(null);
            var dialog = new LicenseWindow(_vm.License, () => _vm.Computers.Count, _vm.EnforceDeviceLimit, blocking: true);
            dialog.ShowDialog();
            _vm.RefreshLicenseDisplay();
            if (!dialog.Activated || _vm.License.Status != LicenseStatus.Valid)
            {
                Application.Current.Shutdown();
                return;
            }
            _vm.StartCommand.Execute(null);
        });
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The tray's Open shows this same window again, so it is hidden rather than closed. The
        // hide is queued because a closing window cannot change its visibility; when the app is
        // shutting down the close goes ahead and the window is no longer loaded.
        e.Cancel = true;
        Dispatcher.BeginInvoke(() => { if (IsLoaded) Hide(); });
        base.OnClosing(e);
    }

    private void AuthPassword_Changed(object sender, RoutedEventArgs e) => _vm.AuthPassword = AuthPasswordBox.Password;

    private void Lock_Click(object sender, RoutedEventArgs e) => _vm.Lock();

    /// <summary>Moves the selected device one row up or down; the order is saved for the next start.</summary>
    private void MoveDeviceUp_Click(object sender, RoutedEventArgs e) => MoveSelectedDevice(-1);
    private void MoveDeviceDown_Click(object sender, RoutedEventArgs e) => MoveSelectedDevice(1);
    private void MoveSelectedDevice(int step)
    {
        if (_vm.SelectedDevice is not { } pc) return;
        int i = _vm.Computers.IndexOf(pc);
        _vm.MoveComputer(i, i + step);
    }

    /// <summary>Opens the licence dialog to activate or renew; the server is not stopped.</summary>
    private void License_Click(object sender, RoutedEventArgs e)
    {
        new LicenseWindow(_vm.License, () => _vm.Computers.Count, _vm.EnforceDeviceLimit, blocking: false) { Owner = this }.ShowDialog();
        _vm.RefreshLicenseDisplay();
    }

    /// <summary>Loads the selected product category into the form, so Update saves it.</summary>
    private void EditProductGroup_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedProductGroup is not { } g) return;
        _vm.EditingProductGroup = g;
        _vm.NewProductGroupName = g.Name;
        _vm.SelectedParentProductGroup = _vm.ProductGroups.FirstOrDefault(x => x.Id == g.ParentId);
    }

    /// <summary>Loads the selected app category into the form, so Update saves it.</summary>
    private void EditAppCategory_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedCategory is not { } c) return;
        _vm.EditingAppCategory = c;
        _vm.NewCategoryName = c.Name;
        _vm.NewCategoryIsSidebar = c.IsSidebar;
        _vm.SelectedParentCategory = _vm.ParentCategoryOptions.FirstOrDefault(x => x.Id == c.ParentId) ?? MainViewModel.NoParentCategory;
    }

    /// <summary>A row the signed-in employee may not edit under the permission editor's rule stays read-only.</summary>
    private void EmployeeGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        => e.Cancel = !_vm.CanEditEmployee(e.Row.Item as Employee);

    private void AssignGroup_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedEmployee is { } emp && EmpGroupBox.SelectedItem is EmployeeGroup g)
            _vm.AssignEmployeeGroup(emp, g.Id);
    }

    private void ClearGroup_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedEmployee is { } emp) _vm.AssignEmployeeGroup(emp, null);
    }
}
