/*
 * Persists settings through the main view model's SaveConfigPublic when the DataContext is a
 * SettingsViewModel; the toast asking for a reconnect is shown either way.
 */
using System.Windows;
using System.Windows.Controls;
using Rennetor.Admin.ViewModels;

namespace Rennetor.Admin.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is SettingsViewModel vm)
                vm.Main.SaveConfigPublic();
            AdminToast.Show("Settings saved. Reconnect to apply connection changes.", false);
        }
    }
}
