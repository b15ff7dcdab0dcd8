/*
 * Runs the lock screen. A wall clock updates only while the view is visible, and a frame spins
 * around the login area. A caps lock warning shows while the password box has focus, and each
 * login attempt starts a three second cooldown. The login button copies the password into the
 * bound view model and runs its login command. When the view model reports a session end, both
 * input boxes are emptied.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Rennetor.Client.Services;
using Rennetor.Client.ViewModels;
using Rennetor.Shared.Helpers;

namespace Rennetor.Client.Views;

public partial class LockScreenView : UserControl
{

    /// <summary>
    /// Each 100 ms tick adds 6 degrees, so one full turn takes 60 ticks, or six seconds.
    /// </summary>
    private readonly DispatcherTimer _rotateTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private double _rotateAngle;
    private readonly DispatcherTimer _loginCooldown = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _cooldownRemaining;

    private void UpdateClockText() => ClockText.Text = DateFormatter.FormatTimeWithSeconds(DateTime.Now);

    public LockScreenView()
    {
        InitializeComponent();


        _rotateTimer.Tick += (_, _) =>
        {
            _rotateAngle = (_rotateAngle + 6) % 360;
            LoginFrameRotate.Angle = _rotateAngle;
        };


        _loginCooldown.Tick += (_, _) =>
        {
            // Counting down once per second from 3, the button shows "Wait 2s", then "Wait 1s",
            // and is then re-enabled.
            _cooldownRemaining--;
            if (_cooldownRemaining <= 0)
            {
                _loginCooldown.Stop();
                // ClearValue drops the local false instead of setting true, so IsEnabled falls
                // back to any style or binding value.
                LoginBtn.ClearValue(UIElement.IsEnabledProperty);
                LoginBtn.Content = "Login";
            }
            else
            {
                LoginBtn.Content = $"Wait {_cooldownRemaining}s";
            }
        };

        Loaded += (_, _) => UpdateClockText();
        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue)
            {
                // Removing the handler before adding it keeps it attached once, even if the view
                // becomes visible repeatedly.
                WallClockTicker.Tick -= UpdateClockText;
                WallClockTicker.Tick += UpdateClockText;
                _rotateTimer.Start();
            }
            else
            {
                WallClockTicker.Tick -= UpdateClockText;
                _rotateTimer.Stop();
            }
        };
        Unloaded += (_, _) =>
        {
            WallClockTicker.Tick -= UpdateClockText;
            _rotateTimer.Stop();
        };

        PwdBox.GotFocus += (_, _) => UpdateCapsLockWarning();
        PwdBox.LostFocus += (_, _) => CapsLockWarning.Visibility = Visibility.Collapsed;
        // Checking on every key press keeps the warning in step with Caps Lock while the user
        // types.
        PwdBox.PreviewKeyDown += (_, _) => UpdateCapsLockWarning();

        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is MainViewModel vm)
            {
                // Dispatcher.Invoke clears the boxes on the UI thread, whichever thread raises
                // SessionEnded.
                vm.SessionEnded += () => Dispatcher.Invoke(() =>
                {
                    PwdBox.Clear();
                    UsernameBox.Clear();
                });
            }
        };
    }

    private void UpdateCapsLockWarning()
    {
        CapsLockWarning.Visibility =
            Keyboard.IsKeyToggled(Key.CapsLock) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LoginBtn_Click(object sender, RoutedEventArgs e)
    {
        // Clicks and Enter presses made during the cooldown are ignored.
        if (_cooldownRemaining > 0)
            return;

        if (DataContext is MainViewModel vm)
        {
            vm.Password = PwdBox.Password;
            vm.LoginCommand.Execute(null);

            _cooldownRemaining = 3;
            LoginBtn.IsEnabled = false;
            LoginBtn.Content = "Wait 3s";
            // Stopping before starting restarts the one-second interval from now.
            _loginCooldown.Stop();
            _loginCooldown.Start();
        }
    }

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) PwdBox.Focus();
    }

    private void Pwd_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) LoginBtn_Click(sender, e);
    }
}
