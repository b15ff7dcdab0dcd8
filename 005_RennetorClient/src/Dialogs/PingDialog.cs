using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rennetor.Client.Services;
using Rennetor.Client.ViewModels;

namespace Rennetor.Client.Dialogs;

/// <summary>
/// Pings the configured server four times when opened and shows each round trip and the average.
/// </summary>
public class PingDialog : CardDialog
{
    public PingDialog() : base(380, "Ping", "Server " + Host())
    {
        string host = Host();
        var lines = new TextBlock { Foreground = Brushes.White, FontSize = 13, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 0, 0, 16) };
        Body.Children.Add(lines);
        AddCloseButton();
        Loaded += async (_, _) => await RunAsync(host, lines);
    }

    static string Host() => (Application.Current?.MainWindow?.DataContext as MainViewModel)?.ServerHost ?? "127.0.0.1";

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
