using System.Windows;

namespace Rennetor.Admin;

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

    public static bool Confirm(string message, string title = "Confirm")
        => Show(message, title, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
}
