/*
 * Shows a splash window whose version line, module chips and progress bar follow the static events
 * of SplashService. The constructor subscribes to those events, and both Unloaded and CloseSplash
 * unsubscribe, so the static events stop holding the closed window. Each handler queues its update
 * on the window's Dispatcher rather than touching controls on the raising thread.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Rennetor.Admin.Services;

namespace Rennetor.Admin;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = version != null
            ? $"v{version.Major}.{version.Minor}.{version.Build}  ·  © {DateTime.Now.Year} Rennetor"
            : $"© {DateTime.Now.Year} Rennetor";
        Subscribe();
        Unloaded += (_, _) => Detach();
    }

    private void Subscribe()
    {
        SplashService.ModuleChanged += OnModuleChanged;
        SplashService.StatusChanged += OnStatusChanged;
        SplashService.ProgressChanged += OnProgressChanged;
    }

    private void Detach()
    {
        SplashService.ModuleChanged -= OnModuleChanged;
        SplashService.StatusChanged -= OnStatusChanged;
        SplashService.ProgressChanged -= OnProgressChanged;
    }

    private void OnModuleChanged(int index, SplashModulePhase phase)
    {
        Dispatcher.BeginInvoke(() => ApplyModuleState(index, phase));
    }

    private void OnStatusChanged(string text)
    {
        Dispatcher.BeginInvoke(() => { if (StatusText != null) StatusText.Text = text; });
    }

    private void OnProgressChanged(int percent)
    {
        Dispatcher.BeginInvoke(() => ApplyProgress(percent));
    }

    private void ApplyModuleState(int index, SplashModulePhase phase)
    {
        // The lowercased phase name becomes the chip's Tag; index 3 targets the element named
        // Chip3, and an unknown name is ignored.
        var state = phase.ToString().ToLowerInvariant();
        if (FindName($"Chip{index}") is FrameworkElement chip) chip.Tag = state;
    }

    private void ApplyProgress(int percent)
    {
        if (ProgressFill == null || ProgressTrack == null) return;
        // ActualWidth is 0 before layout, so 470 is used instead; for example, 50 percent of 470
        // gives a fill width of 235.
        var totalWidth = ProgressTrack.ActualWidth > 0 ? ProgressTrack.ActualWidth : 470;
        ProgressFill.Width = totalWidth * percent / 100.0;
        if (ProgressPercent != null) ProgressPercent.Text = $"{percent}%";
    }

    internal void CloseSplash()
    {
        // Detaching here and again on Unloaded is harmless, since removing a handler that is no
        // longer attached does nothing.
        Detach();
        Close();
    }
}
