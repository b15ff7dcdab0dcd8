using System.Windows;
using System.Windows.Controls;
using Rennetor.Shared.Models;

namespace Rennetor.Admin;

/// <summary>
/// Asks for one member out of a list. Returns null when the dialog is cancelled or closed.
/// </summary>
public static class DarkMemberPickerBox
{
    public static Member? Show(string prompt, string title, IEnumerable<Member> members)
    {
        var dlg = new Window
        {
            Title = string.IsNullOrEmpty(title) ? "Rennetor" : title,
            Width = 420, Height = 460,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0x14, 0x2A)),
            Owner = Application.Current?.MainWindow is { IsLoaded: true } main ? main : null
        };

        var root = new DockPanel { Margin = new Thickness(20) };
        // With no chrome the title is drawn inside, as DarkDialog draws it, and the dialog is
        // dragged by its surface.
        var heading = new TextBlock
        {
            Text = dlg.Title, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7C, 0x5C, 0xFF)),
            FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);
        dlg.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) dlg.DragMove(); };
        var text = new TextBlock
        {
            Text = prompt, TextWrapping = TextWrapping.Wrap,
            Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(text, Dock.Top);
        root.Children.Add(text);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        Button ok = DarkDialog.Btn("OK", "#7C5CFF", "#FFFFFF", true);
        Button cancel = DarkDialog.Btn("Cancel", "#333A46", "White", false, true);
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        root.Children.Add(buttons);

        var list = new ListBox { ItemsSource = members.ToList(), DisplayMemberPath = nameof(Member.Username) };
        root.Children.Add(list);

        ok.Click += (_, _) => { if (list.SelectedItem != null) dlg.DialogResult = true; };
        list.MouseDoubleClick += (_, _) => { if (list.SelectedItem != null) dlg.DialogResult = true; };
        dlg.Content = root;

        return dlg.ShowDialog() == true ? list.SelectedItem as Member : null;
    }
}
