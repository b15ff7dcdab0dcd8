using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Client.Services;
using Rennetor.Client.ViewModels;

namespace Rennetor.Client.Dialogs;

/// <summary>
/// Pings the configured server four times when opened and shows each round trip and the average.
/// </summary>
public class PingDialog : Window
{
    public PingDialog()
    {
        Width = 380; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Owner = Application.Current?.MainWindow;

        string host = (Application.Current?.MainWindow?.DataContext as MainViewModel)?.ServerHost ?? "127.0.0.1";

        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock { Text = "Ping", Foreground = Brushes2.B("Accent1"), FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(new TextBlock { Text = "Server " + host, Foreground = Brushes2.B("TextMid"), FontSize = 11, Margin = new Thickness(0, 0, 0, 16) });
        var lines = new TextBlock { Foreground = Brushes.White, FontSize = 13, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 0, 0, 16) };
        panel.Children.Add(lines);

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
        Loaded += async (_, _) => await RunAsync(host, lines);
    }

    async Task RunAsync(string host, TextBlock lines)
    {
        var times = new System.Collections.Generic.List<long>();
        using var ping = new Ping();
        for (int i = 0; i < 4 && IsVisible; i++)
        {
            string line;
            try
            {
                var reply = await ping.SendPingAsync(host, 2000);
                if (reply.Status == IPStatus.Success) { times.Add(reply.RoundtripTime); line = $"Reply: {reply.RoundtripTime} ms"; }
                else line = reply.Status.ToString();
            }
            catch (PingException) { line = "Unreachable"; }
            lines.Text += (lines.Text.Length > 0 ? "\n" : "") + line;
            await Task.Delay(500);
        }
        lines.Text += times.Count > 0 ? $"\nAverage: {times.Average():0} ms ({times.Count}/4)" : "\nNo replies";
    }
}
