/*
 * Runs the server's WPF application lifetime and supplies value converters for its bindings.
 * Startup claims a named mutex so only one instance runs, then sets up logging, firewall rules and
 * a tray icon. It then walks a splash screen through database load, licence validation, an
 * optional update prompt, checksum prewarming and network start before it shows the main window.
 * The local splash variable is shared with the update-prompt callback, which closes it early and
 * sets it to null so later steps skip their splash work. The converters at the end turn amounts,
 * ids, restriction lists, booleans and nullable ints into display values and back.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Serilog;
using Rennetor.Server.Logging;
using System.Linq;
using Rennetor.Shared.Models;
using Rennetor.Shared.Licensing;
using Rennetor.Server.Services;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;

namespace Rennetor.Server;

[System.Reflection.Obfuscation(ApplyToMembers = true, Exclude = true)]
public partial class App : Application
{
    /// <summary>
    /// Created hidden by SetupTrayIcon and made visible only after the main window is shown at the
    /// end of startup.
    /// </summary>
    private NotifyIcon? _tray;
    private static System.Threading.Mutex? _mutex;
    /// <summary>
    /// True only in the instance that created the mutex. A second instance gets the handle without
    /// ownership, and ReleaseMutex on an unowned mutex throws, so OnExit checks this first.
    /// </summary>
    private static bool _ownsMutex = false;
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);

    private async void OnStartup(object sender, StartupEventArgs e)
    {
        // A second launch finds the mutex already existing. It brings the running instance's main
        // window forward, restoring it first with show command 9 if it is minimized, and then
        // quits before touching data, logs or the firewall.
        _mutex = new System.Threading.Mutex(true, "RennetorServerInstance", out var isNew);
        if (!isNew)
        {
            foreach (var proc in Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "")))
            {
                if (proc.Id != System.Diagnostics.Process.GetCurrentProcess().Id)
                {
                    var hwnd = proc.MainWindowHandle;
                    if (hwnd != IntPtr.Zero)
                    {
                        if (IsIconic(hwnd)) ShowWindow(hwnd, 9);
                        SetForegroundWindow(hwnd);
                    }
                }
            }
            Shutdown();
            return;
        }
        _ownsMutex = true;
        Rennetor.Shared.Helpers.AppPaths.MigrateLegacyServerData(AppDomain.CurrentDomain.BaseDirectory);

        // Closing the splash or hiding the main window to the tray must not end the process, so
        // the app lives until Shutdown is called explicitly.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        SerilogConfig.Configure();

        var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        if (!string.IsNullOrEmpty(exePath))
            AddFirewallException("Rennetor Server", exePath);

        // UI-thread exceptions are logged and shown but marked handled, so the app keeps running
        // after them.
        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Error(ex.Exception, "Unhandled UI exception");
            DarkMessageBox.Show($"Unexpected error:\n\n{ex.Exception.Message}\n\n{ex.Exception.InnerException?.Message}",
                "Rennetor Server", MessageBoxButton.OK, MessageBoxImage.Error);
            ex.Handled = true;
        };

        SetupTrayIcon();

        var splash = new SplashWindow();
        splash.Show();
        PumpUI();

        try
        {
            SplashService.SetStatus("Loading database...");
            SplashService.SetModule(1, SplashModulePhase.Loading);
            SplashService.SetProgress(10);
            PumpUI();

            var window = new MainWindow();
            // The main window creates its own view model. The cast expects a MainViewModel, and
            // any other DataContext throws into the startup catch below.
            var vm = (ViewModels.MainViewModel)window.DataContext;

            MainWindow = window;

            SplashService.SetModule(1, SplashModulePhase.Done);
            SplashService.SetStatus("Database ready");
            SplashService.SetProgress(45);
            PumpUI();

            SplashService.SetStatus("Verifying license...");
            SplashService.SetModule(2, SplashModulePhase.Loading);
            SplashService.SetProgress(55);
            PumpUI();

            // Validation takes the current computer count. If the licence reports the device limit
            // exceeded, EnforceDeviceLimit trims the computers and the check is repeated once with
            // the new count.
            await vm.License.ValidateAsync(vm.Computers.Count);

            if (vm.License.Status == LicenseStatus.DeviceLimitExceeded)
            {
                vm.EnforceDeviceLimit();
                await vm.License.ValidateAsync(vm.Computers.Count);
            }

            // Any status other than Valid at this point replaces the splash with a blocking
            // licence dialog. The app exits unless the dialog reports activation and the status
            // has become Valid.
            if (vm.License.Status != LicenseStatus.Valid)
            {
                SplashService.SetModule(2, SplashModulePhase.Error);
                SplashService.SetStatus("License activation required");
                PumpUI();

                // Setting splash to null here makes the later pause and close steps skip it.
                splash.CloseSplash(); splash = null;

                var licenseDialog = new LicenseWindow(vm.License, () => vm.Computers.Count, vm.EnforceDeviceLimit, blocking: true);
                licenseDialog.ShowDialog();

                if (!licenseDialog.Activated || vm.License.Status != LicenseStatus.Valid)
                {
                    Shutdown();
                    return;
                }
            }
            else
            {
                SplashService.SetModule(2, SplashModulePhase.Done);
                SplashService.SetProgress(70);
                PumpUI();
            }
            // The licence panel's texts were bound before the check ran, so they are raised again.
            vm.RefreshLicenseDisplay();

            // The callback runs only when a prompt will actually be shown. Because it assigns the
            // captured local, the 600 ms pause before the window appears is skipped afterwards.
            TryShowUpdatePrompt(vm, () =>
            {
                SplashService.SetStatus("Update available");
                PumpUI();
                splash?.CloseSplash(); splash = null;
            });

            SplashService.SetStatus("Calculating checksums...");
            SplashService.SetModule(3, SplashModulePhase.Loading);
            SplashService.SetProgress(78);
            PumpUI();

            // Checksum prewarming runs on a pool thread so the UI thread, and with it the splash,
            // stays responsive.
            await System.Threading.Tasks.Task.Run(() => vm.PrewarmUpdateChecksums());

            SplashService.SetModule(3, SplashModulePhase.Done);
            SplashService.SetProgress(85);
            PumpUI();

            SplashService.SetStatus("Starting network services...");
            SplashService.SetModule(4, SplashModulePhase.Loading);
            SplashService.SetProgress(92);
            PumpUI();

            // The start command runs only if the service is not already running. Periodic licence
            // check-ins begin afterwards and report changes to the main window.
            if (!vm.IsRunning) vm.StartCommand.Execute(null);
            vm.License.StartPeriodicCheckIn(window.HandleRuntimeLicenseChange);

            SplashService.SetModule(4, SplashModulePhase.Done);
            SplashService.SetStatus("Ready");
            SplashService.SetProgress(100);
            PumpUI();

            // A short pause lets a splash that is still visible show 100% before the main window
            // replaces it.
            if (splash != null) await System.Threading.Tasks.Task.Delay(600);

            window.Show();
            _tray!.Visible = true;
            splash?.CloseSplash(); splash = null;
        }
        catch (Exception ex)
        {
            // Any exception in the sequence closes the splash, is logged as fatal and reported,
            // and ends the process with exit code 1.
            splash?.CloseSplash();
            Log.Fatal(ex, "Failed to start main window");
            DarkMessageBox.Show($"Startup error:\n\n{ex.Message}\n\n{ex.InnerException?.Message}",
                "Rennetor Server", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// Prompts at most once per available version: nothing happens without an update, or when the
    /// user already declined this exact version. Yes opens the download link in the default
    /// handler, using a fixed link when the licence supplies none, and only if it parses as an
    /// absolute http or https URI. No stores the version as dismissed.
    /// </summary>
    private static void TryShowUpdatePrompt(ViewModels.MainViewModel vm, Action closeSplash)
    {
        if (!vm.License.UpdateAvailable) return;

        var dismissed = vm.Database.GetDismissedUpdateVersion();
        if (dismissed == vm.License.LatestAvailableVersion) return;

        closeSplash();

        // The version shown as current is that of LicenseService's assembly, or "unknown" when it
        // has none.
        var currentVersion = typeof(Services.LicenseService).Assembly.GetName().Version?.ToString() ?? "unknown";
        Log.Information("Update available: server={LatestVersion} current={CurrentVersion}",
            vm.License.LatestAvailableVersion, currentVersion);

        var choice = DarkMessageBox.Show(
            $"A new version ({vm.License.LatestAvailableVersion}) is available. " +
            $"You are running {currentVersion}.\n\nWould you like to download the update now?",
            "Update Available",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (choice == MessageBoxResult.Yes)
        {
            var downloadUrl = vm.License.DownloadUrl ?? "https://vendor.example/download";
            if (Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = uri.ToString(), UseShellExecute = true });
                    Log.Information("Update download launched: {Url}", uri);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to launch update download URL {Url}", uri);
                }
            }
            else
            {
                Log.Warning("Update download URL is invalid or not http(s): {Url}", downloadUrl);
                DarkMessageBox.Show("The update download link is invalid. Please check the Update Server settings.",
                    "Update Available", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        else
        {
            Log.Information("Update dismissed by user for version {Version}", vm.License.LatestAvailableVersion);
            vm.Database.SetDismissedUpdateVersion(vm.License.LatestAvailableVersion);
        }
    }

    /// <summary>
    /// Invokes an empty action synchronously at Render priority, so the dispatcher first processes
    /// pending higher-priority work such as layout and rendering. This lets the splash repaint
    /// between the blocking startup steps, and any failure is ignored.
    /// </summary>
    private static void PumpUI()
    {
        try { Current?.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render); }
        catch { }
    }

    private void SetupTrayIcon()
    {
        // Falls back to the generic system application icon when the resource is missing.
        // Double-clicking the icon or choosing Open restores the main window.
        var stream = Application.GetResourceStream(new Uri("pack://application:,,,/app.ico"))?.Stream;
        _tray = new NotifyIcon
        {
            Text = "Rennetor Server",
            Icon = stream != null ? new System.Drawing.Icon(stream) : System.Drawing.SystemIcons.Application,
            Visible = false,
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowMainWindow());
        menu.Items.Add("-");
        menu.Items.Add("Exit Rennetor", null, (_, _) =>
        {
            // Exiting stops the server, so confirmation is asked first. Only Yes continues, and it
            // flushes logs and removes the tray icon before Shutdown.
            if (DarkMessageBox.Show(
                "Exit Rennetor Server?\n\nThe server will stop and all active sessions will be disconnected.",
                "Exit Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            Log.Information("Exit requested from tray");
            SerilogConfig.CloseAndFlush();
            _tray!.Visible = false;
            _tray.Dispose();
            Current.Shutdown();
        });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowMainWindow();
    }

    /// <summary>
    /// Shows a four-second info balloon and does nothing before the tray icon exists.
    /// </summary>
    public void ShowBalloon(string title, string text)
        => _tray?.ShowBalloonTip(4000, title, text, ToolTipIcon.Info);

    /// <summary>
    /// Sets the culture used by the date formatter and the text direction of the windows open at
    /// call time. Windows opened afterwards are not touched by this call.
    /// </summary>
    public static void ApplyLanguage(string code)
    {
        var li = LocaleCatalog.Get(code);
        Rennetor.Shared.Helpers.DateFormatter.CurrentCulture = new CultureInfo(li.CultureName);
        var flow = li.IsRTL ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        foreach (System.Windows.Window w in System.Windows.Application.Current.Windows)
            w.FlowDirection = flow;
    }

    /// <summary>
    /// Show, Normal state and Activate together bring the window back whether it was hidden or
    /// minimized. Before startup assigns MainWindow, this does nothing.
    /// </summary>
    private void ShowMainWindow()
    {
        if (MainWindow != null)
        {
            MainWindow.Show();
            MainWindow.WindowState = WindowState.Normal;
            MainWindow.Activate();
        }
    }

    /// <summary>
    /// Flushes logs, removes the tray icon and releases the mutex only if this instance owns it,
    /// then disposes the handle.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        SerilogConfig.CloseAndFlush();
        _tray?.Dispose();
        if (_ownsMutex) _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Only the rule name is checked, so an existing rule with this name is left alone even if it
    /// points at another program. Otherwise it adds an inbound and an outbound allow rule for the
    /// executable on all profiles.
    /// </summary>
    private static void AddFirewallException(string name, string exePath)
    {
        if (FirewallRuleExists(name)) return;
        RunNetshArgs("advfirewall", "firewall", "add", "rule", $"name={name}", "dir=in",  "action=allow", $"program={exePath}", "enable=yes", "profile=any");
        RunNetshArgs("advfirewall", "firewall", "add", "rule", $"name={name}", "dir=out", "action=allow", $"program={exePath}", "enable=yes", "profile=any");
    }

    /// <summary>
    /// Treats the rule as present when netsh's output mentions the name and lacks the no-match
    /// message. Output is read to the end before waiting so a full pipe cannot stall the child. Any
    /// failure counts as absent, which leads to an add attempt.
    /// </summary>
    private static bool FirewallRuleExists(string name)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            // ArgumentList passes each part as its own argument, so a name or path with spaces
            // stays one argument.
            foreach (var a in new[] { "advfirewall", "firewall", "show", "rule", $"name={name}" })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return false;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(3000);
            return output.Contains(name, StringComparison.OrdinalIgnoreCase)
                   && !output.Contains("No rules match", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Never throws. A non-zero exit code is logged together with netsh's output, and a failure to
    /// run is logged as a warning.
    /// </summary>
    private static void RunNetshArgs(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, WindowStyle = ProcessWindowStyle.Hidden };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            if (p.ExitCode != 0)
                Log.Warning("netsh {Args} failed (exit {Exit}): {Output}",
                    string.Join(' ', args), p.ExitCode, output.Trim());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "netsh {Args} could not be run", string.Join(' ', args));
        }
    }
}

/// <summary>
/// Accepts decimal, int or double; any other value, null included, is shown as zero. The amount is
/// formatted in MainViewModel's static currency code. The parameter "rate" appends "/h", "plus"
/// prefixes "+", and any other parameter leaves the text as is. ConvertBack returns
/// Binding.DoNothing, so edits never write back.
/// </summary>
public class MoneyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        decimal amount = value switch
        {
            decimal d => d,
            int i => i,
            double d => (decimal)d,
            _ => 0m,
        };
        var formatted = Rennetor.Shared.Helpers.MoneyFormatter.Format(
            amount, ViewModels.MainViewModel.CurrentCurrencyCode);
        return (parameter as string) switch
        {
            "rate" => formatted + "/h",
            "plus" => "+" + formatted,
            _ => formatted,
        };
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// Expects an id and a package collection and returns the name of the first package whose Id
/// matches. Otherwise it returns "#" plus the first value: id 7 with no match shows "#7", and an
/// empty array shows "#".
/// </summary>
public class OfferPackageIdToNameConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Length == 2 && values[0] is int id && values[1] is System.Collections.IEnumerable packages)
            foreach (var p in packages)
                if (p is OfferPackage pkg && pkg.Id == id)
                    return pkg.Name;
        return $"#{(values.Length > 0 ? values[0] : "")}";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Reads a comma-separated list of device type numbers and returns the names of matching
/// definitions, in the order of the type collection. For "1, 3" with types 1, 2 and 3, it joins the
/// names of 1 and 3 with ", ". Entries that do not parse become -1. Malformed input, a blank
/// restriction or no match all yield "All".
/// </summary>
public class DeviceTypeRestrictionToNamesConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Length != 2 || values[0] is not string restriction || values[1] is not System.Collections.IEnumerable types)
            return "All";

        if (string.IsNullOrWhiteSpace(restriction))
            return "All";

        var allowed = restriction.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s.Trim(), out var v) ? v : -1)
            .ToHashSet();

        var names = new System.Collections.Generic.List<string>();
        foreach (var t in types)
            if (t is DeviceTypeDefinition def && allowed.Contains(def.DeviceTypeInt))
                names.Add(def.Name);

        return names.Count > 0 ? string.Join(", ", names) : "All";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Negates booleans in both directions; any value that is not a bool converts to false.
/// </summary>
public class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && !b;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && !b;
}

/// <summary>
/// Shows null as 0. On the way back it turns 0 into null, so a zero stores no value, and every
/// other value passes through unchanged.
/// </summary>
public class NullIntToZeroConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value ?? 0;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is int i && i == 0 ? null! : value;
}
