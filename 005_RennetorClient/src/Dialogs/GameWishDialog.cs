using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Client.Services;

namespace Rennetor.Client.Dialogs;

/// <summary>
/// Asks staff for a game the café doesn't have yet; the wish goes to the server, which alerts the
/// Admins.
/// </summary>
public class GameWishDialog : Window
{
    public GameWishDialog(int memberId, string memberName, ClientService client)
    {
        Width = 400; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Owner = Application.Current?.MainWindow;

        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock { Text = "Wish for a Game", Foreground = Brushes2.B("Accent1"), FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(new TextBlock { Text = "Tell us which game you'd like to play here.", Foreground = Brushes2.B("TextMid"), FontSize = 11, Margin = new Thickness(0, 0, 0, 16) });

        panel.Children.Add(new TextBlock { Text = "Game name", Foreground = Brushes2.B("TextMid"), FontSize = 11, Margin = new Thickness(0, 0, 0, 4) });
        var nameBox = new TextBox { Background = Brushes2.B("BgWindow"), Foreground = Brushes.White, BorderBrush = Brushes2.B("BorderSteel"), Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(nameBox);

        panel.Children.Add(new TextBlock { Text = "Notes (optional)", Foreground = Brushes2.B("TextMid"), FontSize = 11, Margin = new Thickness(0, 0, 0, 4) });
        var notesBox = new TextBox
        {
            Height = 60, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
            Background = Brushes2.B("BgWindow"), Foreground = Brushes.White, BorderBrush = Brushes2.B("BorderSteel"),
            Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 16)
        };
        panel.Children.Add(notesBox);

        var status = new TextBlock { FontSize = 11, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
        panel.Children.Add(status);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = DialogButtons.Ghost("Cancel");
        cancel.Margin = new Thickness(0, 0, 8, 0);
        cancel.Click += (_, _) => Close();
        var send = DialogButtons.Primary("Send");
        send.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(nameBox.Text))
            {
                status.Text = "Enter the game's name.";
                status.Foreground = Brushes2.B("Danger");
                status.Visibility = Visibility.Visible;
                return;
            }
            send.IsEnabled = false;
            // Blank notes go out as null, as in the booking request.
            await client.SubmitGameWishAsync(memberId, memberName, nameBox.Text.Trim(),
                string.IsNullOrWhiteSpace(notesBox.Text) ? null : notesBox.Text.Trim());
            status.Text = "Wish sent!";
            status.Foreground = Brushes2.B("Success");
            status.Visibility = Visibility.Visible;
            await System.Threading.Tasks.Task.Delay(900);
            Close();
        };
        btns.Children.Add(cancel);
        btns.Children.Add(send);
        panel.Children.Add(btns);

        Content = new Border
        {
            Background = Brushes2.B("SurfaceCard"),
            BorderBrush = Brushes2.B("Accent1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Child = panel
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        Loaded += (_, _) => nameBox.Focus();
    }
}
