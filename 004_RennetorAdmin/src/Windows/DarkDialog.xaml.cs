using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Rennetor.Admin.Windows;

public partial class DarkDialog : Window
{
    /// <summary>
    /// Starts false, so closing the window any way other than Yes or Enter makes Confirm return
    /// false.
    /// </summary>
    private bool _result;

    /// <summary>
    /// Private, so instances come only from Build.
    /// </summary>
    private DarkDialog() => InitializeComponent();

    public static void Show(string message, string title = "Rennetor",
        MessageBoxImage icon = MessageBoxImage.Information, Window? owner = null)
    {
        var dlg = Build(message, title, icon, showCancel: false);
        if (owner is not null) dlg.Owner = owner;
        dlg.ShowDialog();
    }

    public static bool Confirm(string message, string title = "Confirm", Window? owner = null)
    {
        var dlg = Build(message, title, MessageBoxImage.Question, showCancel: true);
        if (owner is not null) dlg.Owner = owner;
        dlg.ShowDialog();
        return dlg._result;
    }

    private static DarkDialog Build(string message, string title, MessageBoxImage icon, bool showCancel)
    {
        var dlg = new DarkDialog();
        dlg.MessageLabel.Text = message;
        dlg.TitleLabel.Text   = title;

        // Information and any other unlisted value fall to the default glyph, which shares its
        // colour with Question.
        var (sym, color) = icon switch
        {
            MessageBoxImage.Error       => ("✕", Color.FromRgb(0xFF, 0x54, 0x70)),
            MessageBoxImage.Warning     => ("⚠", Color.FromRgb(0xFF, 0xB0, 0x2E)),
            MessageBoxImage.Question    => ("?", Color.FromRgb(0x7C, 0x5C, 0xFF)),
            _                           => ("ℹ", Color.FromRgb(0x7C, 0x5C, 0xFF)),
        };
        dlg.IconLabel.Text       = sym;
        dlg.IconLabel.Foreground = new SolidColorBrush(color);

        if (showCancel)
        {
            dlg.BtnYes.Content      = "Yes";
            dlg.BtnYes.Background   = new SolidColorBrush(Color.FromRgb(0x7C, 0x5C, 0xFF));
            dlg.BtnYes.Foreground   = Brushes.White;
            dlg.BtnNo.Visibility    = Visibility.Visible;
            dlg.BtnNo.Content       = "No";
            dlg.BtnNo.Background    = new SolidColorBrush(Color.FromRgb(0x33, 0x3A, 0x46));
            dlg.BtnNo.Foreground    = Brushes.White;
        }
        else
        {
            dlg.BtnYes.Content    = "OK";
            dlg.BtnYes.Background = new SolidColorBrush(color);
            // For a warning, the OK text uses a dark brush on the warning-coloured background;
            // other icons use white.
            dlg.BtnYes.Foreground = icon == MessageBoxImage.Warning
                ? new SolidColorBrush(Color.FromRgb(0x0F, 0x0E, 0x1A))
                : Brushes.White;
        }

        return dlg;
    }

    private void BtnYes_Click(object sender, RoutedEventArgs e)
    {
        _result = true;
        Close();
    }

    private void BtnNo_Click(object sender, RoutedEventArgs e)
    {
        _result = false;
        Close();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape answers No and Enter answers Yes in both modes, including the single-button Show.
        if (e.Key == Key.Escape) { _result = false; Close(); }
        if (e.Key == Key.Enter)  { _result = true;  Close(); }
    }
}
