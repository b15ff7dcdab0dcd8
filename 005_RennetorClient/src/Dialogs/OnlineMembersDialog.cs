using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Client.Services;
using Rennetor.Shared.Models;

namespace Rennetor.Client.Dialogs;

/// <summary>
/// Who is playing where: one row per member in a session, with the app they run when known.
/// </summary>
public class OnlineMembersDialog : Window
{
    public OnlineMembersDialog(List<OnlineMemberInfo> members)
    {
        Width = 420; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Owner = Application.Current?.MainWindow;

        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock { Text = "Online Members", Foreground = Brushes2.B("Accent1"), FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 16) });

        var list = new StackPanel();
        if (members.Count == 0)
            list.Children.Add(new TextBlock { Text = "Nobody else is online.", Foreground = Brushes2.B("TextMid"), FontSize = 12 });
        foreach (var m in members)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            row.Children.Add(new TextBlock { Text = m.MemberName, Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold });
            // The app line is left out when the PC reports no running app.
            string where = string.IsNullOrEmpty(m.ComputerName) ? $"PC-{m.ComputerNumber:D2}" : m.ComputerName;
            row.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(m.AppName) ? where : $"{where}  ·  {m.AppName}",
                Foreground = Brushes2.B("TextMid"), FontSize = 11
            });
            list.Children.Add(row);
        }
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 16) });

        var close = DialogButtons.Primary("Close");
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Click += (_, _) => Close();
        panel.Children.Add(close);

        Content = new Border
        {
            Background = Brushes2.B("SurfaceCard"),
            BorderBrush = Brushes2.B("Accent1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Child = panel
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }
}
