using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Rennetor.Server
{
    public static class DarkMessageBox
    {
        /// <summary>
        /// The icon argument is accepted but never passed to the dialog.
        /// </summary>
        public static MessageBoxResult Show(string message, string title = "",
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            var dlg = new DarkDialog(message, title, buttons) { };
            dlg.ShowDialog();
            return dlg.Result;
        }

        /// <summary>
        /// Asks for a password in the same dark style; returns the typed text, or null when the
        /// dialog is cancelled or closed.
        /// </summary>
        public static string? PromptPassword(string message, string title = "")
        {
            string? result = null;
            var dlg = new Window
            {
                Title = string.IsNullOrEmpty(title) ? "Rennetor" : title,
                Width = 420, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.FromRgb(0x16, 0x14, 0x2A)),
                ShowInTaskbar = false,
                Topmost = true,
            };
            var owner = System.Windows.Application.Current?.MainWindow;
            if (owner is { IsVisible: true }) dlg.Owner = owner;

            var panel = new StackPanel { Margin = new Thickness(28) };
            panel.Children.Add(new TextBlock
            {
                Text = message, TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.White, FontSize = 13,
                Margin = new Thickness(0, 0, 0, 12)
            });
            var box = new PasswordBox { Margin = new Thickness(0, 0, 0, 24), Padding = new Thickness(6) };
            panel.Children.Add(box);

            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var ok = DarkDialog.Btn("OK", "#7C5CFF", "#FFFFFF", true);
            var cancel = DarkDialog.Btn("Cancel", "#333A46", "White", false, true);
            ok.Click += (_, _) => { result = box.Password; dlg.Close(); };
            cancel.Click += (_, _) => dlg.Close();
            btns.Children.Add(ok);
            btns.Children.Add(cancel);
            panel.Children.Add(btns);
            dlg.Content = panel;
            dlg.Loaded += (_, _) => box.Focus();
            dlg.ShowDialog();
            return result;
        }
    }
}
