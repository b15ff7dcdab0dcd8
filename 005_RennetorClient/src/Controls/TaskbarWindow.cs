using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Rennetor.Client.Services;

namespace Rennetor.Client.Controls
{
    /// <summary>
    /// The kiosk's own bar along the bottom of the screen during an active session (the Windows
    /// taskbar is hidden): member, time left or played, and logout. DataContext is the main view
    /// model. Only Shutdown closes it.
    /// </summary>
    public class TaskbarWindow : Window
    {
        private bool _shuttingDown;

        public TaskbarWindow()
        {
            Title = "Rennetor Taskbar";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            Height = 40;
            Background = Brushes2.B("BgWindow");

            var area = SystemParameters.WorkArea;
            Left = area.Left;
            Width = area.Width;
            Top = area.Bottom - Height;

            var bar = new DockPanel { LastChildFill = false, Margin = new Thickness(12, 0, 12, 0) };

            var logout = new Button { Content = "Logout", Padding = new Thickness(12, 2, 12, 2), VerticalAlignment = VerticalAlignment.Center };
            logout.SetBinding(Button.CommandProperty, new Binding("LogoutCommand"));
            logout.SetBinding(VisibilityProperty, new Binding("HideLogoutButton") { Converter = new Rennetor.Client.InverseBoolToVisConverter() });
            DockPanel.SetDock(logout, Dock.Right);
            bar.Children.Add(logout);

            var time = new TextBlock { Foreground = Brushes.White, FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            time.SetBinding(TextBlock.TextProperty, new Binding("TimeDisplay"));
            DockPanel.SetDock(time, Dock.Right);
            bar.Children.Add(time);

            var member = new TextBlock { Foreground = Brushes2.B("TextMid"), VerticalAlignment = VerticalAlignment.Center };
            member.SetBinding(TextBlock.TextProperty, new Binding("MemberDisplayName"));
            DockPanel.SetDock(member, Dock.Left);
            bar.Children.Add(member);

            Content = bar;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Alt+F4 and other close requests are refused while the session runs.
            if (!_shuttingDown) e.Cancel = true;
            base.OnClosing(e);
        }

        public void Shutdown()
        {
            _shuttingDown = true;
            Close();
        }
    }
}
