using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rennetor.Client.Services;

namespace Rennetor.Client.Dialogs;

/// <summary>
/// Asks staff for a game the café doesn't have yet; the wish goes to the server, which alerts the
/// Admins.
/// </summary>
public class GameWishDialog : CardDialog
{
    public GameWishDialog(int memberId, string memberName, ClientService client)
        : base(400, "Wish for a Game", "Tell us which game you'd like to play here.")
    {
        Body.Children.Add(new TextBlock { Text = "Game name", Foreground = Brushes2.B("TextMid"), FontSize = 11, Margin = new Thickness(0, 0, 0, 4) });
        var nameBox = new TextBox { Background = Brushes2.B("BgWindow"), Foreground = Brushes.White, BorderBrush = Brushes2.B("BorderSteel"), Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 12) };
        Body.Children.Add(nameBox);

        Body.Children.Add(new TextBlock { Text = "Notes (optional)", Foreground = Brushes2.B("TextMid"), FontSize = 11, Margin = new Thickness(0, 0, 0, 4) });
        var notesBox = new TextBox
        {
            Height = 60, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
            Background = Brushes2.B("BgWindow"), Foreground = Brushes.White, BorderBrush = Brushes2.B("BorderSteel"),
            Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 16)
        };
        Body.Children.Add(notesBox);

        var send = AddActionButtons("Send");
        send.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(nameBox.Text))
            {
                ShowStatus("Enter the game's name.", false); return;
            }
            send.IsEnabled = false;
            // Blank notes go out as null, as in the booking request.
            await client.SubmitGameWishAsync(memberId, memberName, nameBox.Text.Trim(),
                string.IsNullOrWhiteSpace(notesBox.Text) ? null : notesBox.Text.Trim());
            ShowStatus("Wish sent!", true);
            await System.Threading.Tasks.Task.Delay(900);
            Close();
        };
        Loaded += (_, _) => nameBox.Focus();
    }
}
