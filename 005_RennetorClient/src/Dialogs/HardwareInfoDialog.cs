using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Rennetor.Client.Services;

namespace Rennetor.Client.Dialogs;

/// <summary>
/// This PC's hardware as Windows reports it: processor and display adapter from the registry,
/// memory, screen and fixed drives. A value that can't be read shows as "—".
/// </summary>
public class HardwareInfoDialog : Window
{
    public HardwareInfoDialog()
    {
        Width = 440; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Owner = Application.Current?.MainWindow;

        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock { Text = "Hardware Info", Foreground = Brushes2.B("Accent1"), FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 16) });

        Row(panel, "Computer", Environment.MachineName);
        Row(panel, "System", RuntimeInformation.OSDescription);
        Row(panel, "Processor", $"{Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")} ({Environment.ProcessorCount} threads)");
        Row(panel, "Graphics", Reg(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000", "DriverDesc"));
        Row(panel, "Memory", $"{GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024):N1} GB");
        Row(panel, "Screen", $"{SystemParameters.PrimaryScreenWidth:0} × {SystemParameters.PrimaryScreenHeight:0}");
        foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            Row(panel, "Drive " + d.Name, $"{d.AvailableFreeSpace / 1e9:N0} GB free of {d.TotalSize / 1e9:N0} GB");

        var close = DialogButtons.Primary("Close");
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(0, 12, 0, 0);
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

    static void Row(Panel panel, string label, string value)
    {
        panel.Children.Add(new TextBlock { Text = label, Foreground = Brushes2.B("TextMid"), FontSize = 11 });
        panel.Children.Add(new TextBlock { Text = value, Foreground = Brushes.White, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
    }

    static string Reg(string key, string name)
    {
        try { return (Registry.LocalMachine.OpenSubKey(key)?.GetValue(name) as string)?.Trim() ?? "—"; }
        catch { return "—"; }
    }
}
