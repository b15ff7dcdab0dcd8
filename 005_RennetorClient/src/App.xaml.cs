using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ManagedShell;
using Microsoft.Win32;
using Newtonsoft.Json;
using Rennetor.Client.Services;
using Rennetor.Client.ViewModels;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Client;

public partial class App : Application
{
    private static Mutex? _mutex;
    private static bool _mutexOwned;

    // ── State the kiosk shares between its windows ──
    public static bool IsAdminMode { get; set; }
    public static bool ShuttingDown { get; set; }
    public static bool AutoLoginOverrideActive { get; set; }
    public static bool ResolutionOverrideActive { get; set; }
    /// <summary>While true the process killer leaves Task Manager alone (employee panel).</summary>
    public static bool TaskManagerAllowed { get; set; }
    public static int CurrentMemberId { get; set; }
    public static string CurrentMemberUsername { get; set; } = "";
    public static SecurityProfile CurrentSecurityProfile { get; private set; } = SecurityProfile.AllOn;
    /// <summary>Hosts the notification area while the kiosk is the shell (TrayIconFilter reads it).</summary>
    public static ShellManager? Shell { get; private set; }

    private static readonly string SecurityProfilePath = Path.Combine(MainViewModel.DataDir, "security_profile.json");

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")] private static extern nint FindWindow(string lpClassName, string? lpWindowName);
    [DllImport("user32.dll")] private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, nint pvParam, uint fWinIni);

    protected override void OnStartup(StartupEventArgs e)
    {
        // A named mutex acquired with initiallyOwned=true; a second copy only hands focus over.
        _mutex = new Mutex(true, "RennetorClientInstance", out var isNew);
        _mutexOwned = isNew;
        if (!isNew)
        {
            foreach (var p in Process.GetProcessesByName(
                Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule?.FileName ?? "")))
            {
                if (p.Id == Process.GetCurrentProcess().Id) continue;
                var h = p.MainWindowHandle;
                if (h != IntPtr.Zero) { if (IsIconic(h)) ShowWindow(h, 9); SetForegroundWindow(h); }
            }
            Shutdown(); return;
        }

        base.OnStartup(e);
        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
        if (!string.IsNullOrEmpty(exePath))
            AddFirewallException("Rennetor Client", exePath);

        // A kiosk must keep running: UI exceptions are logged and marked handled, faulted tasks
        // that were never awaited are marked observed.
        DispatcherUnhandledException += (_, args) => { MainViewModel.DbgLog("UNHANDLED UI: " + args.Exception); args.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, args) => MainViewModel.DbgLog("UNHANDLED: " + args.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, args) => { MainViewModel.DbgLog("UNOBSERVED: " + args.Exception); args.SetObserved(); };

        // Topmost, like the kiosk window that opens beneath it, so the splash stays in front.
        var splash = new SplashWindow { Topmost = true };
        splash.Show();

        // Modules 1–3 are the App's; the view model drives 4 (connect) to 8 (theme).
        SplashService.SetStatus("Loading settings...");
        SplashService.SetModule(1, SplashModulePhase.Loading);
        CurrentSecurityProfile = LoadSecurityProfile();
        SplashService.SetModule(1, SplashModulePhase.Done);
        SplashService.SetProgress(12);

        SplashService.SetStatus("Starting shell...");
        SplashService.SetModule(2, SplashModulePhase.Loading);
        Shell = new ShellManager();
        SplashService.SetModule(2, SplashModulePhase.Done);
        SplashService.SetProgress(25);

        SplashService.SetStatus("Applying cursors...");
        SplashService.SetModule(3, SplashModulePhase.Loading);
        SaveOriginalCursors();
        ApplyCustomCursors();
        SplashService.SetModule(3, SplashModulePhase.Done);
        SplashService.SetProgress(37);

        // The main window connects on Loaded; its view model reports modules 4–8 and signals
        // completion, which closes the splash and brings the kiosk to the front.
        SplashService.Closed += BringMainWindowToForeground;
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        splash.Activate();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        StopProcessKiller();
        RevertCustomCursors();
        if (_mutex != null)
        {
            try { if (_mutexOwned) _mutex.ReleaseMutex(); }
            catch (SynchronizationLockException) { }
            _mutex.Dispose();
        }
        base.OnExit(e);
    }

    /// <summary>Applies the culture and flow direction to every open window.</summary>
    public static void ApplyLanguage(string code)
    {
        var info = LocaleCatalog.Get(code);
        DateFormatter.CurrentCulture = new System.Globalization.CultureInfo(info.CultureName);
        var fd = info.IsRTL ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        foreach (Window w in Current.Windows) w.FlowDirection = fd;
    }

    public static void BringMainWindowToForeground()
    {
        Current?.Dispatcher.Invoke(() =>
        {
            var w = Current.MainWindow;
            if (w == null) return;
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Maximized;
            w.Show();
            w.Activate();
            SetForegroundWindow(new WindowInteropHelper(w).Handle);
        });
    }

    // =========================
    // SECURITY PROFILE
    // =========================

    private static bool _restrictionsApplied;

    /// <summary>The profile's Windows policies as (hive, key, value name, on?, value when on).</summary>
    private static IEnumerable<(RegistryKey hive, string key, string name, bool on, int value)> Policies(SecurityProfile p)
    {
        const string sys = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
        const string exp = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
        yield return (Registry.CurrentUser, sys, "DisableTaskMgr", p.CAD_DisableTaskManager, 1);
        yield return (Registry.CurrentUser, sys, "DisableChangePassword", p.CAD_DisableChangePassword, 1);
        yield return (Registry.CurrentUser, sys, "DisableLockWorkstation", p.CAD_DisableLock, 1);
        yield return (Registry.CurrentUser, exp, "NoWinKeys", p.CAD_NoWinKeys, 1);
        yield return (Registry.CurrentUser, exp, "NoLogoff", p.CAD_NoLogoff, 1);
        yield return (Registry.LocalMachine, sys, "HideFastUserSwitching", p.CAD_HideFastUserSwitch, 1);
        yield return (Registry.LocalMachine, @"Software\Policies\Microsoft\Windows\System", "DontDisplayNetworkSelectionUI", p.CAD_HideNetworkUI, 1);
        yield return (Registry.LocalMachine, @"Software\Policies\Microsoft\Windows NT\Accessibility", "DisableEaseOfAccessButton", p.CAD_BlockAccessibility, 1);
        yield return (Registry.CurrentUser, exp, "NoDriveTypeAutoRun", p.DisableAutorun, 0xFF);
        yield return (Registry.CurrentUser, exp, "NoRun", p.DisableRunDialog, 1);
        yield return (Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Policies\Comdlg32", "NoPlacesBar", p.BlockFileDialogs, 1);
    }

    private static void WritePolicies(SecurityProfile p, bool apply)
    {
        foreach (var (hive, key, name, on, value) in Policies(p))
        {
            // HKLM values need an elevated kiosk; a refused write leaves that policy as it was.
            try
            {
                using var k = hive.CreateSubKey(key, true);
                if (apply && on) k.SetValue(name, value, RegistryValueKind.DWord);
                else k.DeleteValue(name, false);
            }
            catch { }
        }
    }

    public static void ApplySecurityRestrictions()
    {
        if (IsAdminMode) return;
        WritePolicies(CurrentSecurityProfile, true);
        _restrictionsApplied = true;
        StartProcessKiller();
    }

    public static void RevertSecurityRestrictions()
    {
        StopProcessKiller();
        WritePolicies(CurrentSecurityProfile, false);
        _restrictionsApplied = false;
    }

    /// <summary>Keeps the server's profile for this PC, in memory and on disk for the next start.</summary>
    public static void SaveSecurityProfile(SecurityProfile? profile)
    {
        CurrentSecurityProfile = profile ?? SecurityProfile.AllOn;
        try
        {
            Directory.CreateDirectory(MainViewModel.DataDir);
            File.WriteAllText(SecurityProfilePath, JsonConvert.SerializeObject(CurrentSecurityProfile));
        }
        catch { }
    }

    private static SecurityProfile LoadSecurityProfile()
    {
        try
        {
            if (File.Exists(SecurityProfilePath))
                return JsonConvert.DeserializeObject<SecurityProfile>(File.ReadAllText(SecurityProfilePath)) ?? SecurityProfile.AllOn;
        }
        catch { }
        return SecurityProfile.AllOn;
    }

    /// <summary>Swaps the active profile (an app's own profile while it runs, then back).</summary>
    public static void OverrideProfile(SecurityProfile profile)
    {
        CurrentSecurityProfile = profile;
        if (_restrictionsApplied) WritePolicies(profile, true);
    }

    // =========================
    // PROCESS KILLER
    // =========================

    private static System.Threading.Timer? _killer;

    /// <summary>Every 1.5 s ends the processes the profile blocks, and Task Manager unless allowed.</summary>
    public static void StartProcessKiller()
    {
        if (_killer != null || IsAdminMode) return;
        _killer = new System.Threading.Timer(_ => KillBlockedProcesses(), null, 0, 1500);
    }

    public static void StopProcessKiller()
    {
        _killer?.Dispose();
        _killer = null;
    }

    private static void KillBlockedProcesses()
    {
        if (IsAdminMode) return;
        var p = CurrentSecurityProfile;
        var names = p.BuiltInKills.Where(k => k.Value).Select(k => k.Key)
            .Concat(p.CustomKills.Where(n => !string.IsNullOrWhiteSpace(n)));
        if (!TaskManagerAllowed) names = names.Append("taskmgr");
        foreach (var name in names.Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            KillByName(name);
    }

    private static void KillByName(string name)
    {
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        foreach (var proc in Process.GetProcessesByName(name))
        {
            try { proc.Kill(); } catch { }
            proc.Dispose();
        }
    }

    /// <summary>Ends what the session's apps left running when a member logs out.</summary>
    public static void RunLogoutCleanup(List<string> processNames)
    {
        foreach (var name in processNames) KillByName(name);
    }

    // =========================
    // DISPLAY AND POWER
    // =========================

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int ChangeDisplaySettings(ref DEVMODE devMode, int flags);

    private static DEVMODE NewDevMode() => new() { dmDeviceName = "", dmFormName = "", dmSize = (short)Marshal.SizeOf<DEVMODE>() };

    /// <summary>Sets the primary display's mode; a refresh rate of 0 keeps the current one.</summary>
    public static void ApplyDisplayMode(int width, int height, int refreshRate)
    {
        const int DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000, DM_DISPLAYFREQUENCY = 0x400000;
        var dm = NewDevMode();
        if (!EnumDisplaySettings(null, -1, ref dm)) return;   // ENUM_CURRENT_SETTINGS
        dm.dmPelsWidth = width;
        dm.dmPelsHeight = height;
        dm.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT;
        if (refreshRate > 0) { dm.dmDisplayFrequency = refreshRate; dm.dmFields |= DM_DISPLAYFREQUENCY; }
        ChangeDisplaySettings(ref dm, 0);
    }

    public static List<(int Width, int Height, int RefreshRate)> GetValidDisplayModes()
    {
        var modes = new List<(int Width, int Height, int RefreshRate)>();
        var dm = NewDevMode();
        for (int i = 0; EnumDisplaySettings(null, i, ref dm); i++)
            modes.Add((dm.dmPelsWidth, dm.dmPelsHeight, dm.dmDisplayFrequency));
        return modes.Distinct().OrderByDescending(m => m.Width).ThenByDescending(m => m.Height)
            .ThenByDescending(m => m.RefreshRate).ToList();
    }

    /// <summary>The primary display's mode now; zeros when it cannot be read.</summary>
    public static (int Width, int Height, int RefreshRate) GetCurrentDisplayMode()
    {
        var dm = NewDevMode();
        return EnumDisplaySettings(null, -1, ref dm) ? (dm.dmPelsWidth, dm.dmPelsHeight, dm.dmDisplayFrequency) : (0, 0, 0);
    }

    /// <summary>Turns the screen off after the server's idle minutes; 0 never.</summary>
    public static void ApplyPowerSettings(int autoScreenOffMinutes)
    {
        var minutes = Math.Max(0, autoScreenOffMinutes).ToString();
        RunHidden("powercfg", "/change", "monitor-timeout-ac", minutes);
        RunHidden("powercfg", "/change", "monitor-timeout-dc", minutes);
    }

    // =========================
    // WINDOWS LOGON AND SHELL
    // =========================

    private const string WinlogonKey = @"Software\Microsoft\Windows NT\CurrentVersion\Winlogon";

    /// <summary>Windows signs this account in by itself at boot (needs an elevated kiosk).</summary>
    public static void SetAutoLoginCredentials(string username, string password)
    {
        try
        {
            using var k = Registry.LocalMachine.CreateSubKey(WinlogonKey, true);
            k.SetValue("AutoAdminLogon", "1");
            k.SetValue("DefaultUserName", username);
            k.SetValue("DefaultPassword", password);
        }
        catch { }
    }

    /// <summary>This account's logon starts the kiosk instead of Explorer.</summary>
    public static void SetClientAsShell()
    {
        var exe = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(exe)) return;
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(WinlogonKey, true);
            k.SetValue("Shell", exe);
        }
        catch { }
    }

    public static void RevertClientShell()
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(WinlogonKey, true);
            k.DeleteValue("Shell", false);
        }
        catch { }
    }

    /// <summary>Shows the Windows taskbar for an app that needs it, or for admin mode.</summary>
    public static void SuspendShell()
    {
        var tray = FindWindow("Shell_TrayWnd", "");
        if (tray != IntPtr.Zero) ShowWindow(tray, 5);   // SW_SHOW
    }

    public static void ResumeShell()
    {
        var tray = FindWindow("Shell_TrayWnd", "");
        if (tray != IntPtr.Zero) ShowWindow(tray, 0);   // SW_HIDE
    }

    /// <summary>Set once staff ask for Explorer back, so a late KillExplorer leaves it running.</summary>
    private static volatile bool _explorerWanted;

    public static void KillExplorer()
    {
        if (_explorerWanted) return;
        KillByName("explorer");
    }

    public static void RestartExplorer()
    {
        _explorerWanted = true;
        if (Process.GetProcessesByName("explorer").Length > 0) return;
        try { Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")) { UseShellExecute = true }); }
        catch { }
    }

    public static void ClearExplorerWantedFlag() => _explorerWanted = false;

    /// <summary>Entering admin mode: no policies, no process killer, Explorer as the shell again.</summary>
    public static void RevertAllForCleanStart()
    {
        RevertSecurityRestrictions();
        RevertClientShell();
    }

    // =========================
    // CURSORS
    // =========================

    private const string CursorsKey = @"Control Panel\Cursors";
    private static readonly string CustomCursorDir = Path.Combine(AppPaths.Client, "Cursors");
    private static Dictionary<string, string>? _originalCursors;

    /// <summary>Remembers the user's cursor scheme, so RevertCustomCursors can put it back.</summary>
    public static void SaveOriginalCursors()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(CursorsKey);
            if (k == null) return;
            _originalCursors = k.GetValueNames().ToDictionary(n => n, n => k.GetValue(n)?.ToString() ?? "");
        }
        catch { }
    }

    /// <summary>
    /// A .cur or .ani file in the client's Cursors folder replaces the cursor of the same name
    /// (Arrow.cur, Hand.ani, ...); with no folder nothing changes.
    /// </summary>
    public static void ApplyCustomCursors()
    {
        try
        {
            if (!Directory.Exists(CustomCursorDir)) return;
            using var k = Registry.CurrentUser.CreateSubKey(CursorsKey, true);
            foreach (var file in Directory.GetFiles(CustomCursorDir)
                         .Where(f => f.EndsWith(".cur", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".ani", StringComparison.OrdinalIgnoreCase)))
                k.SetValue(Path.GetFileNameWithoutExtension(file), file);
            ReloadCursors();
        }
        catch { }
    }

    public static void RevertCustomCursors()
    {
        if (_originalCursors == null) return;
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(CursorsKey, true);
            foreach (var (name, value) in _originalCursors) k.SetValue(name, value);
            ReloadCursors();
        }
        catch { }
    }

    private static void ReloadCursors()
    {
        const uint SPI_SETCURSORS = 0x0057, SPIF_SENDCHANGE = 0x02;
        SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, SPIF_SENDCHANGE);
    }

    // =========================
    // NETSH / HELPERS
    // =========================

    private static void AddFirewallException(string name, string exePath)
    {
        if (FirewallRuleExists(name)) return;
        RunHidden("netsh", "advfirewall", "firewall", "add", "rule", $"name={name}", "dir=in", "action=allow", $"program={exePath}", "enable=yes", "profile=any");
        RunHidden("netsh", "advfirewall", "firewall", "add", "rule", $"name={name}", "dir=out", "action=allow", $"program={exePath}", "enable=yes", "profile=any");
    }

    private static bool FirewallRuleExists(string name)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            foreach (var a in new[] { "advfirewall", "firewall", "show", "rule", $"name={name}" }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return false;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(3000);
            return output.Contains(name, StringComparison.OrdinalIgnoreCase)
                && !output.Contains("No rules match", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Each argument is passed on its own; a failure is only logged.</summary>
    private static void RunHidden(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return;
            _ = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            if (p.ExitCode != 0) MainViewModel.DbgLog($"{file} exit={p.ExitCode} args={string.Join(' ', args)}");
        }
        catch (Exception ex) { MainViewModel.DbgLog($"{file} could not be run: {ex.Message}"); }
    }
}
