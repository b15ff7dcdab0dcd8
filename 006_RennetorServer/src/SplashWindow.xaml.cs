/*
 * Splash screen that shows the assembly version and follows the static SplashService events for
 * module phase, status text and progress. Each handler queues its UI update through the window's
 * Dispatcher. The subscriptions are removed when the window unloads or when CloseSplash runs.
 */
using Rennetor.Server.Services;
using System.Windows;

namespace Rennetor.Server;

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();

        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = v is not null
            ? $"v{v.Major}.{v.Minor}.{v.Build}  ·  © {DateTime.Now.Year} Rennetor"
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
        Dispatcher.BeginInvoke(() =>
        {
            if (StatusText is not null) StatusText.Text = text;
        });
    }

    private void OnProgressChanged(int percent)
    {
        Dispatcher.BeginInvoke(() => ApplyProgress(percent));
    }

    private void ApplyModuleState(int index, SplashModulePhase phase)
    {
        // The phase's enum name, lowercased, becomes the Tag of the element named Chip plus the
        // index; an index with no such element is ignored.
        var tag = phase.ToString().ToLowerInvariant();
        if (FindName($"Chip{index}") is FrameworkElement fe)
            fe.Tag = tag;
    }

    private void ApplyProgress(int percent)
    {
        if (ProgressFill is null || ProgressTrack is null) return;
        // Before layout ActualWidth is 0, so 470 is used instead; 50 percent then gives a fill
        // width of 235.
        double trackW = ProgressTrack.ActualWidth > 0 ? ProgressTrack.ActualWidth : 470;
        ProgressFill.Width = trackW * percent / 100.0;
        if (ProgressPercent is not null) ProgressPercent.Text = $"{percent}%";
    }

    internal void CloseSplash()
    {
        // Removing the handlers first keeps the static events from reaching a closed window;
        // removing them again on Unloaded does nothing.
        Detach();
        Close();
    }
}
