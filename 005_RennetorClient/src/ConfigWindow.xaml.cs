/*
 * Lets the user edit the device number and server address held by a MainViewModel, and can fill in
 * the address by network discovery. The boxes are loaded from the view model when the window is
 * built. Only Save_Click writes them back: it validates them, persists through SaveConfig and
 * closes with a true DialogResult.
 */
using System;
using System.Windows;
using Rennetor.Client.ViewModels;

namespace Rennetor.Client
{
    public partial class ConfigWindow : Window
    {
        private readonly MainViewModel _vm;

        public ConfigWindow(MainViewModel vm)
        {
            InitializeComponent();
            _vm = vm;

            DeviceIdBox.Text  = vm.ComputerNumber.ToString();
            ServerIpBox.Text  = vm.ServerHost;
            ServerPortBox.Text = vm.ServerPort.ToString();
        }

        /// <summary>
        /// The status text shows progress until discovery completes. The boxes are overwritten only
        /// when a host and port come back, and the user can still review them before saving.
        /// </summary>
        private async void AutoDetect_Click(object sender, RoutedEventArgs e)
        {
            DetectStatus.Text = "Searching...";
            var result = await _vm.DiscoverServerAsync();
            if (result is var (host, port))
            {
                ServerIpBox.Text   = host;
                ServerPortBox.Text = port.ToString();
                DetectStatus.Text  = $"Found: {host}:{port}";
            }
            else
            {
                DetectStatus.Text = "Server not found on local network.";
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order, and the first failure shows its message and returns, so
            // nothing reaches the view model unless all three pass; for example, a device ID of
            // "0" or a port of "abc" stops the save.
            if (!int.TryParse(DeviceIdBox.Text, out var devId) || devId <= 0)
            {
                ShowError("Device ID must be a positive number.");
                return;
            }
            if (string.IsNullOrWhiteSpace(ServerIpBox.Text))
            {
                ShowError("Server IP is required.");
                return;
            }
            if (!int.TryParse(ServerPortBox.Text, out var port) || port <= 0)
            {
                ShowError("Server port must be a positive number.");
                return;
            }

            _vm.ComputerNumber = devId;
            // The host is trimmed only here, after the whitespace check has already rejected a
            // blank entry.
            _vm.ServerHost     = ServerIpBox.Text.Trim();
            _vm.ServerPort     = port;
            _vm.SaveConfig();

            DialogResult = true;
            Close();
        }

        private void ShowError(string msg)
        {
            ErrorText.Text       = msg;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
