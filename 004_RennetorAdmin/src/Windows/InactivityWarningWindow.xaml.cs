using Rennetor.Admin.ViewModels;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Rennetor.Admin.Windows
{
    public partial class InactivityWarningWindow : Window
    {
        private readonly MainViewModel            _vm;
        private readonly Action                   _resetActivity;
        private readonly DispatcherTimer          _countdownTimer;
        private          int                      _secondsLeft = 10;

        public InactivityWarningWindow(MainViewModel vm, Action resetActivity)
        {
            InitializeComponent();

            _vm            = vm;
            _resetActivity = resetActivity;

            // Shows the starting count at once, because the first tick comes a second later.
            UpdateLabel();

            _countdownTimer          = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick    += CountdownTimer_Tick;
            _countdownTimer.Start();
        }

        private void CountdownTimer_Tick(object? sender, EventArgs e)
        {
            _secondsLeft--;
            // The tick that goes from 1 to 0 locks directly, so "0 seconds" is never shown.
            if (_secondsLeft <= 0)
            {
                _countdownTimer.Stop();
                CloseAndLock();
            }
            else
            {
                UpdateLabel();
            }
        }

        private void UpdateLabel()
        {
            // The singular "second" is used when exactly 1 remains.
            CountdownLabel.Text = $"Session locking in {_secondsLeft} second{(_secondsLeft == 1 ? "" : "s")}...";
        }

        private void BtnImHere_Click(object sender, RoutedEventArgs e)
        {
            _countdownTimer.Stop();
            _resetActivity();
            Close();
        }

        private void BtnLockNow_Click(object sender, RoutedEventArgs e)
        {
            _countdownTimer.Stop();
            CloseAndLock();
        }

        private void CloseAndLock()
        {
            // Close every other window except the main window
            foreach (Window win in System.Windows.Application.Current.Windows)
            {
                if (win != this && win is not MainWindow)
                {
                    // Exceptions are discarded so one window that fails to close does not stop the
                    // others from closing.
                    try { win.Close(); } catch (Exception) { }
                }
            }

            // Set before this window closes, so the login overlay is requested before control
            // returns to the main window.
            _vm.ShowLoginOverlay = true;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops the timer however the window is closed, so a later tick cannot run the lock.
            _countdownTimer?.Stop();
            base.OnClosed(e);
        }
    }
}
