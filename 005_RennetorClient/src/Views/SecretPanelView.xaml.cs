/*
 * Runs an employee login panel. The username box gets focus when the panel is shown. On click or
 * Enter, the password is copied into the bound view model before its login command runs, and
 * Escape closes the panel through the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Rennetor.Client.ViewModels;
namespace Rennetor.Client.Views;
public partial class SecretPanelView : UserControl
{
    public SecretPanelView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) =>
        {
            // Queuing at Input priority sets focus only after the panel has become visible and can
            // accept it.
            if ((bool)e.NewValue) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => EmpUserBox?.Focus());
            else EmpPwdBox.Clear(); // پاک کردن پسورد وقتی پنل بسته می‌شود
        };
    }

    private void EmpLoginBtn_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.EmpPass = EmpPwdBox.Password;
            vm.EmpLoginCommand.Execute(null);
        }
    }

    private void SecretKey_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) EmpLoginBtn_Click(sender, e);
        if (e.Key == Key.Escape && DataContext is MainViewModel vm) vm.CloseSecretCommand.Execute(null);
    }
}
