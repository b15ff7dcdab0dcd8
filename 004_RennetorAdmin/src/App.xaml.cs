using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Rennetor.Controls;
using Rennetor.Shared.Helpers;

namespace Rennetor.Admin;

public partial class App : Application
{
    private static Mutex? _mutex;
    private static bool _mutexOwned;

    /// <summary>Server and account of the current sign-in (set by MainViewModel on connect).</summary>
    public static string ServerIp { get; set; } = "";
    public static int Port { get; set; }
    public static string Username { get; set; } = "";
    public static string Password { get; set; } = "";

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);

    protected override void OnStartup(StartupEventArgs e)
    {
        // A named mutex acquired with initiallyOwned=true. isNew is false when another process
        // already holds that name, and then this copy only hands focus over and exits.
        _mutex = new Mutex(true, "RennetorAdminInstance", out var isNew);
        _mutexOwned = isNew;
        if (!isNew)
        {
            // The other copy is found by the executable's file name. A renamed copy, or an empty
            // file name, will not find it.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(
                Path.GetFileNameWithoutExtension(
                    System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "")))
            {
                if (p.Id == System.Diagnostics.Process.GetCurrentProcess().Id) continue;
                var h = p.MainWindowHandle;
                // 9 is passed as nCmdShow to restore a minimized window before
                // SetForegroundWindow.
                if (h != IntPtr.Zero) { if (IsIconic(h)) ShowWindow(h, 9); SetForegroundWindow(h); }
            }
            // base.OnStartup is never reached on this path, so no windows open before Shutdown.
            Shutdown(); return;
        }

        // Миграция старых user-данных Admin.
        AppPaths.MigrateLegacyAdminData();

        base.OnStartup(e);
        // This runs on every start, but netsh is only called when no rule with this name exists
        // yet. Both the inbound and the outbound rule are added under the same name.
        AddFirewallException("Rennetor Admin", System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName!);

        // Exceptions on the UI thread are marked handled, so the process stays alive after them.
        // Faulted tasks that were never awaited are marked observed.
        DispatcherUnhandledException += (_, args) => { AppLogger.Exception("DispatcherUnhandledException", args.Exception); args.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, args) => { if (args.ExceptionObject is Exception ex) AppLogger.Exception("UnhandledException", ex); };
        TaskScheduler.UnobservedTaskException += (_, args) => { args.SetObserved(); };
    }

    /// <summary>Применяет культуру + RTL ко всем окнам.</summary>
    public static void ApplyLanguage(string code)
    {
        var info = Rennetor.Shared.Models.LocaleCatalog.Get(code);
        DateFormatter.CurrentCulture = new System.Globalization.CultureInfo(info.CultureName);
        var fd = info.IsRTL ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        foreach (Window w in Current.Windows) w.FlowDirection = fd;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_mutex != null)
        {
            // ReleaseMutex is only called when this process acquired the mutex, and only from the
            // thread that owns it. Otherwise it throws SynchronizationLockException.
            try { if (_mutexOwned) _mutex.ReleaseMutex(); }
            catch (SynchronizationLockException) { /* уже отпущен — нормально */ }
            _mutex.Dispose();
        }
        base.OnExit(e);
    }

    private static void AddFirewallException(string name, string exePath)
    {
        try
        {
            if (FirewallRuleExists(name)) return; // Правило уже есть — не дублируем.
            RunNetsh($"advfirewall firewall add rule name=\"{name}\" dir=in action=allow program=\"{exePath}\" enable=yes profile=any");
            RunNetsh($"advfirewall firewall add rule name=\"{name}\" dir=out action=allow program=\"{exePath}\" enable=yes profile=any");
        }
        catch { /* best-effort */ }
    }

    /// <summary>Правило с этим именем уже существует? Через 'netsh ... show rule name=' —
    /// читаем stdout и ищем совпадение.</summary>
    private static bool FirewallRuleExists(string name)
    {
        try
        {
            // The output is matched by text, so the "No rules match" check depends on netsh's
            // English wording.
            var psi = new System.Diagnostics.ProcessStartInfo("netsh", $"advfirewall firewall show rule name=\"{name}\"")
                { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null) return false;
            var output = p.StandardOutput.ReadToEnd();
            // WaitForExit comes after ReadToEnd, which has already blocked until stdout closed. A
            // full pipe therefore cannot stall it, and the 3000 ms only bounds the wait for the
            // exit itself.
            p.WaitForExit(3000);
            // Когда правила нет — netsh выводит "No rules match the specified criteria."
            return output.Contains(name, StringComparison.OrdinalIgnoreCase)
                && !output.Contains("No rules match", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static void RunNetsh(string args)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("netsh", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null) return;
            _ = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            if (p.ExitCode != 0) AppLogger.Warn($"netsh exit={p.ExitCode} args={args}");
        }
        catch (Exception ex) { AppLogger.Exception($"RunNetsh {args}", ex); }
    }
}

/// <summary>Appends warnings and exceptions to admin.log under the admin data folder.</summary>
internal static class AppLogger
{
    private static string LogPath => Path.Combine(AppPaths.Admin, "admin.log");

    public static void Warn(string message) =>
        LogRotator.Append(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\tWARN\t{message}\n");

    public static void Exception(string context, Exception ex) =>
        LogRotator.Append(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\tERROR\t{context}: {ex}\n");
}
