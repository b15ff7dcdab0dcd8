using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Rennetor.Client.Services;

namespace Rennetor.Client.Dialogs;

/// <summary>
/// This PC's hardware as Windows reports it: processor and display adapter from the registry,
/// memory, screen and fixed drives. A value that can't be read shows as "—".
/// </summary>
public class HardwareInfoDialog : CardDialog
{
    public HardwareInfoDialog() : base(440, "Hardware Info")
    {
        Row("Computer", Environment.MachineName);
        Row("System", RuntimeInformation.OSDescription);
        Row("Processor", $"{Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")} ({Environment.ProcessorCount} threads)");
        Row("Graphics", Reg(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000", "DriverDesc"));
        Row("Memory", $"{GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024):N1} GB");
        Row("Screen", $"{SystemParameters.PrimaryScreenWidth:0} × {SystemParameters.PrimaryScreenHeight:0}");
        foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            Row("Drive " + d.Name, $"{d.AvailableFreeSpace / 1e9:N0} GB free of {d.TotalSize / 1e9:N0} GB");
        AddCloseButton(12);
    }

    void Row(string label, string value)
    {
        Body.Children.Add(new TextBlock { Text = label, Foreground = Brushes2.B("TextMid"), FontSize = 11 });
        Body.Children.Add(new TextBlock { Text = value, Foreground = Brushes.White, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
    }

    static string Reg(string key, string name)
    {
        try { return (Registry.LocalMachine.OpenSubKey(key)?.GetValue(name) as string)?.Trim() ?? "—"; }
        catch { return "—"; }
    }
}
