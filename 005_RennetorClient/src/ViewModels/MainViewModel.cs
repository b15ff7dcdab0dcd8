/*
 * A kiosk client's view model. It owns one connection service and three helpers built on it,
 * subscribes to the connection's events, and turns them into bindable state for the window. The
 * State property picks the screen. A login passes through SyncingIn and a logout through
 * SyncingOut while personal files sync. A session that runs without the server carries session id
 * -1. JSON files in the data folder hold config, theme and app caches, offline session records,
 * crash snapshots and tracked play time, and these files are replayed to the server after a
 * reconnect. Most connection events reach bound properties through Dispatch on the UI thread, and
 * the command handlers cover member login, staff panel actions, app launching and dialogs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using Rennetor.Client.Services;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Newtonsoft.Json.Linq;

namespace Rennetor.Client.ViewModels;

/// <summary>
/// Change notification goes through OnP and Set. Many setters also raise the computed properties
/// that read their field, so a new property derived from a field must be added to that field's
/// setter or it will not refresh.
/// </summary>
public class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The one connection object. Every helper service below is built on it, and all server
    /// requests and events in this class go through it.
    /// </summary>
    private readonly ClientService _client;
    private readonly ClientCacheService _cache;
    private readonly PersonalFilesService _personalFiles;
    private readonly VoiceChatService _voice;

    /// <summary>
    /// Builds the kiosk's services and commands, joins the connection's events, and restores what
    /// the last run left on disk (config, theme, app list, a crashed offline session). Connecting
    /// starts from MainWindow's Loaded.
    /// </summary>
    public MainViewModel()
    {
        // The cache, personal-files and voice helpers are all built on the same ClientService, so
        // they share its connection.
        _client = new ClientService();
        _cache = new ClientCacheService(_client);
        _personalFiles = new PersonalFilesService(_client);
        _voice = new VoiceChatService(_client);
        // Progress may be reported off the UI thread, so the handler marshals the status text
        // through Dispatch.
        _personalFiles.ProgressChanged += UpdatePersonalFilesSyncStatus;
        // Both themes start as defaults, so CurrentTheme, SessionTheme and the logout accent
        // revert never see null before the first theme arrives.
        _currentTheme = new ClientThemeConfig();
        _serverTheme = new ClientThemeConfig();

        // All commands exist before WireClientEvents runs, because several event handlers call
        // AdminModeCommand, LaunchAppCommand and CloseClientCommand directly.
        OpenTransferDialogCommand = new RelayCommand(ExecuteOpenTransferDialog);
        CloseTransferDialogCommand = new RelayCommand(ExecuteCloseTransferDialog);
        SubmitTransferCommand = new RelayCommand(ExecuteSubmitTransfer);
        OpenGiftDialogCommand = new RelayCommand(ExecuteOpenGiftDialog);
        CloseGiftDialogCommand = new RelayCommand(ExecuteCloseGiftDialog);
        SubmitGiftCommand = new RelayCommand(ExecuteSubmitGift);
        ToggleNewsPopupCommand = new RelayCommand(ExecuteToggleNewsPopup);
        ToggleLeaderboardPopupCommand = new RelayCommand(ExecuteToggleLeaderboardPopup);
        ToggleHelpPopupCommand = new RelayCommand(ExecuteToggleHelpPopup);
        OpenTransactionsCommand = new RelayCommand(ExecuteOpenTransactions);
        OpenOnlineMembersCommand = new RelayCommand(ExecuteOpenOnlineMembers);
        OpenMilestoneCommand = new RelayCommand(ExecuteOpenMilestone);
        OpenHardwareInfoCommand = new RelayCommand(ExecuteOpenHardwareInfo);
        OpenPingCommand = new RelayCommand(ExecuteOpenPing);
        OpenBookingCommand = new RelayCommand(ExecuteOpenBooking);
        OpenAccentColorCommand = new RelayCommand(ExecuteOpenAccentColor);
        OpenGameWishCommand = new RelayCommand(ExecuteOpenGameWish);
        SendHelpCommand = new RelayCommand(ExecuteSendHelp);
        ToggleLeaderboardOptOutCommand = new RelayCommand(ExecuteToggleLeaderboardOptOut);
        // This is the one command with a CanExecute test. The IsLoggingIn setter raises
        // RaiseCanExecuteChanged, so the login button disables while a request is pending.
        LoginCommand = new RelayCommand(ExecuteLogin, CanExecuteLogin);
        LogoutCommand = new RelayCommand(ExecuteLogout);
        FirstLoginSubmitCommand = new RelayCommand(ExecuteFirstLoginSubmit);
        DismissPopupCommand = new RelayCommand(ExecuteDismissPopup);
        RetryConnectCommand = new RelayCommand(ExecuteRetryConnect);
        LaunchAppCommand = new RelayCommand(ExecuteLaunchApp);
        AcceptRulesCommand = new RelayCommand(ExecuteAcceptRules);
        ViewRulesCommand = new RelayCommand(ExecuteViewRules);
        CloseRulesViewCommand = new RelayCommand(ExecuteCloseRulesView);
        ClearSearchCommand = new RelayCommand(ExecuteClearSearch);
        RequestProductCommand = new RelayCommand(ExecuteRequestProduct);
        OpenProductOrderCommand = new RelayCommand(ExecuteOpenProductOrder);
        OpenSecretCommand = new RelayCommand(ExecuteOpenSecret);
        CloseSecretCommand = new RelayCommand(ExecuteCloseSecret);
        EmpLoginCommand = new RelayCommand(ExecuteEmpLogin);
        ExitEmployeePanelCommand = new RelayCommand(ExecuteExitEmployeePanel);
        CloseClientCommand = new RelayCommand(ExecuteCloseClient);
        EmpGuestPostpaidCommand = new RelayCommand(ExecuteEmpGuestPostpaid);
        EmpGuestPrepaidCommand = new RelayCommand(ExecuteEmpGuestPrepaid);
        EmpUnlockMemberCommand = new RelayCommand(ExecuteEmpUnlockMember);
        EmpAdminLoginCommand = new RelayCommand(ExecuteEmpAdminLogin);
        EmpOpenTaskManagerCommand = new RelayCommand(ExecuteEmpOpenTaskManager);
        EmpShutdownCommand = new RelayCommand(ExecuteEmpShutdown);
        EmpRestartCommand = new RelayCommand(ExecuteEmpRestart);
        EmpLogoutWindowsCommand = new RelayCommand(ExecuteEmpLogoutWindows);
        EmpDeleteConfigRestartCommand = new RelayCommand(ExecuteEmpDeleteConfigRestart);
        AdminModeCommand = new RelayCommand(ExecuteAdminMode);
        SelectLeaderboardWeeklyCommand = new RelayCommand(ExecuteSelectLeaderboardWeekly);
        SelectLeaderboardMonthlyCommand = new RelayCommand(ExecuteSelectLeaderboardMonthly);

        // The order matters. Events are wired before any load. LoadConfig sets ComputerNumber and
        // the host before RecoverCrashedOfflineSession uses ComputerNumber as its fallback.
        // LoadThemeCache and LoadAppCache fill the screen from disk before the server answers.
        WireClientEvents();
        LoadConfig();
        LoadThemeCache();
        LoadAppCache();
        RecoverCrashedOfflineSession();
        // The profile App loaded from the last push applies until the server sends one, so an
        // offline start is locked down too.
        SecurityEnabled = true;
    }

    /// <summary>
    /// Static, so it can be checked before a view model exists. It tests the same roaming AppData
    /// path that LoadConfig reads and ExecuteEmpDeleteConfigRestart deletes.
    /// </summary>
    public static bool HasConfigFile() => File.Exists(ConfigPath);

    /// <summary>
    /// Appends one timestamped line to the state debug log, creating the data folder on each call.
    /// Every IO error is swallowed, so logging can never throw into the caller.
    /// </summary>
    internal static void DbgLog(string msg)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_dbgLogPath)!);
            File.AppendAllText(_dbgLogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
        }
        catch { }
    }

    /// <summary>
    /// A thin pass-through, so code outside this class can send a reply without holding the
    /// ClientService.
    /// </summary>
    internal Task SendMessageReplyAsync(int computerNumber, string memberName, string replyText)
        => _client.SendMessageReplyAsync(computerNumber, memberName, replyText);

    /// <summary>
    /// The config lives under roaming AppData, while every cache file below lives under the
    /// client's Data folder.
    /// </summary>
    static readonly string ConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Rennetor", "client.config.json");
    /// <summary>
    /// The root for all local caches: app images, background media, checksum cache, theme and app
    /// lists, offline records and snapshots.
    /// </summary>
    internal static readonly string DataDir = Path.Combine(Rennetor.Shared.Helpers.AppPaths.Client, "Data");
    static readonly string AppCachePath = Path.Combine(DataDir, "app_cache.json");
    static readonly string ThemeCachePath = Path.Combine(DataDir, "theme_cache.json");
    static readonly string _dbgLogPath = Path.Combine(DataDir, "state_debug.log");
    /// <summary>
    /// These are static because ExpandClientVars is static. The MemberName setter, ApplySession,
    /// OnSessionStopped, the ComputerNumber setter and the feature-flag handler keep them current.
    /// </summary>
    static string _currentCafeUser = "";
    static string _currentCafeUsername = "";
    static string _currentDeviceName = "";

    // ── Session ──
    public bool HasSavedConfig { get; private set; }

    // ── Config ──
    public int ComputerNumber
    {
        // The setter also derives the default device name used by the username token in
        // ExpandClientVars.
        get => _computerNumber;
        set
        {
            _computerNumber = value;
            // The device name follows the number only while it is empty or still a "PC-" default.
            // For example, number 3 gives "PC-03", while a name pushed by the server in the
            // feature flags stays.
            if (string.IsNullOrWhiteSpace(_currentDeviceName) || _currentDeviceName.StartsWith("PC-"))
                _currentDeviceName = $"PC-{value:D2}";
            // ComputerName is computed from the number, so it is raised here too.
            OnP(); OnP(nameof(ComputerName));
        }
    }
    public string ServerHost
    {
        get => _serverHost!;
        // ServerAddress joins host and port, so changing either one raises it.
        set { _serverHost = value; OnP(); OnP(nameof(ServerAddress)); }
    }
    public int ServerPort
    {
        get => _serverPort;
        set { _serverPort = value; OnP(); OnP(nameof(ServerAddress)); }
    }
    /// <summary>
    /// A plain auto-property that SaveConfig does not write.
    /// </summary>
    public string SecretHotkey { get; set; } = "F6";
    
    
    /// <summary>
    /// Flipped only by ExecuteAdminMode, which mirrors it into App.IsAdminMode.
    /// </summary>
    bool _isAdminMode;
    bool _securityEnabled;
    public bool SecurityEnabled
    {
        get => _securityEnabled;
        set
        {
            // An unchanged value is ignored. The constructor's first set to true therefore applies
            // restrictions exactly once, and a later set to the same value does not reapply them.
            if (_securityEnabled == value) return;
            _securityEnabled = value;
            if (value) App.ApplySecurityRestrictions();
            else App.RevertSecurityRestrictions();
        }
    }

    // ── Theme ──
    ClientThemeConfig _currentTheme = null!;
    /// <summary>
    /// The last theme received from the server, kept as a copy. Logout restores its accent colors
    /// after a member's personal accent.
    /// </summary>
    ClientThemeConfig _serverTheme = null!;
    public ClientThemeConfig CurrentTheme
    {
        get => _currentTheme;
        set
        {
            // Set compares references, and themes are replaced with fresh clones rather than
            // edited. So any real change refreshes the accent brushes and drops the cached
            // SessionTheme.
            if (Set(ref _currentTheme, value))
            {
                UpdateAccentBrushes();
                _sessionThemeCache = null;
                OnP(nameof(SessionTheme));
            }
        }
    }

    /// <summary>
    /// A lazily built variant of CurrentTheme. It is rebuilt on first read after each CurrentTheme
    /// change.
    /// </summary>
    ClientThemeConfig? _sessionThemeCache;
    public ClientThemeConfig SessionTheme
    {
        get
        {
            // Returns the cached clone until the CurrentTheme setter clears it.
            if (_sessionThemeCache != null) return _sessionThemeCache;
            var t = CloneTheme(_currentTheme);
            // The copy matches the current theme except that its Background takes the theme's
            // SessionBackground.
            t.Background = _currentTheme.SessionBackground;
            _sessionThemeCache = t;
            return t;
        }
    }

    double _glowLevel = 0.5;
    public double GlowLevel
    {
        get => _glowLevel;
        set => Set(ref _glowLevel, value);
    }

    static string BackgroundImageCacheDir => Path.Combine(DataDir, "BackgroundImages");
    static string BackgroundVideoCacheDir => Path.Combine(DataDir, "BackgroundVideos");

    // Full path of a file inside the given cache folder, or null when the name leads outside it.
    static string? CachedFilePath(string dir, string name)
    {
        // The root gets one trailing separator, so a sibling folder such as "BackgroundImages2"
        // cannot pass the prefix test. For example, "bg.jpg" gives "…\BackgroundImages\bg.jpg",
        // while "..\x.jpg" or a rooted name resolves outside the folder and yields null.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, name));
        // Compared without case, to match Windows path rules.
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// A deep copy made by a System.Text.Json round trip. Members that this serializer skips come
    /// back at their defaults.
    /// </summary>
    static ClientThemeConfig CloneTheme(ClientThemeConfig theme)
        => JsonSerializer.Deserialize<ClientThemeConfig>(JsonSerializer.Serialize(theme))!;

    /// <summary>
    /// Gives the SHA-256 of the file as 64 lowercase hex characters. Server checksums are compared
    /// to this string directly.
    /// </summary>
    static string ComputeChecksum(string path)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Maps a full path to a pair: the file's last-write UTC ticks as text, then its hash. It stays
    /// null until first use and is shared by all instances under _checksumLock.
    /// </summary>
    static Dictionary<string, string[]>? _checksumCache;
    static readonly object _checksumLock = new();
    static readonly string ChecksumCacheFile = Path.Combine(DataDir, "checksum_cache.json");

    /// <summary>
    /// A missing or unreadable cache file gives an empty dictionary, so the hashes are just
    /// recomputed.
    /// </summary>
    static Dictionary<string, string[]> LoadChecksumCache()
    {
        try
        {
            if (File.Exists(ChecksumCacheFile))
                return JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(ChecksumCacheFile)) ?? new();
        }
        catch { }
        return new();
    }

    /// <summary>
    /// Rewrites the whole cache file on every change. Errors are swallowed, so a failed save only
    /// costs a recompute later.
    /// </summary>
    static void SaveChecksumCache()
    {
        try
        {
            if (_checksumCache == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(ChecksumCacheFile)!);
            File.WriteAllText(ChecksumCacheFile, JsonSerializer.Serialize(_checksumCache));
        }
        catch { }
    }

    static string GetCachedChecksum(string path)
    {
        // Locked because callers run on the UI thread and on the connection's thread, since
        // OnAppImageReceived is not dispatched.
        lock (_checksumLock)
        {
        _checksumCache ??= LoadChecksumCache();
        // Callers check that the file exists first. The write time is the only staleness test, so
        // a file rewritten with the same timestamp keeps its old hash.
        var ticks = File.GetLastWriteTimeUtc(path).Ticks.ToString();
        // A hit needs a two-element entry whose tick text matches. For example, ["6385…", "ab12…"]
        // with an untouched file returns "ab12…" without reading the file.
        if (_checksumCache.TryGetValue(path, out var cached) && cached.Length == 2 && cached[0] == ticks)
            return cached[1];
        var computed = ComputeChecksum(path);
        _checksumCache[path] = new[] { ticks, computed };
        SaveChecksumCache();
        return computed;
        }
    }

    /// <summary>
    /// Used right after downloaded bytes were verified. It records the given hash against the
    /// file's current write time, so the next GetCachedChecksum is a cache hit instead of a rehash.
    /// </summary>
    static void UpdateChecksumCache(string path, string hash)
    {
        lock (_checksumLock)
        {
            _checksumCache ??= LoadChecksumCache();
            _checksumCache[path] = new[] { File.GetLastWriteTimeUtc(path).Ticks.ToString(), hash };
            SaveChecksumCache();
        }
    }

    /// <summary>
    /// App images are stored under the app's id, not under the server's file name.
    /// </summary>
    static string AppImageCacheDir => Path.Combine(DataDir, "AppImages");

    void QueueImageDownloads()
    {
        // Creating the folder is best effort. If it fails, File.Exists below is false and every
        // image is requested.
        var dir = AppImageCacheDir;
        try { Directory.CreateDirectory(dir); } catch { }
        foreach (var app in Apps)
        {
            if (!string.IsNullOrWhiteSpace(app.ImagePath))
            {
                // The server path is used only for its extension. For example, app 12 with
                // "cover.jpg" maps to AppImages\12.jpg.
                var ext = Path.GetExtension(app.ImagePath);
                var localFile = Path.Combine(dir, $"{app.Id}{ext}");
                // A local copy is reused when it exists and either no checksum was sent or the
                // cached hash matches.
                if (File.Exists(localFile)
                    && (string.IsNullOrEmpty(app.ImageChecksum) || GetCachedChecksum(localFile) == app.ImageChecksum))
                {
                    app.ImagePath = localFile;
                }
                else
                {
                    // The path is cleared until OnAppImageReceived writes the file and sets it.
                    // The request is not awaited.
                    app.ImagePath = "";
                    _client.RequestAppImageAsync(app.Id, false);
                }
            }
            // Sidebar images follow the same rule under a separate name. For example, app 12 with
            // "side.png" maps to 12_sidebar.png.
            if (!string.IsNullOrWhiteSpace(app.SidebarImagePath))
            {
                var ext = Path.GetExtension(app.SidebarImagePath);
                var localFile = Path.Combine(dir, $"{app.Id}_sidebar{ext}");
                if (File.Exists(localFile)
                    && (string.IsNullOrEmpty(app.SidebarImageChecksum) || GetCachedChecksum(localFile) == app.SidebarImageChecksum))
                {
                    app.SidebarImagePath = localFile;
                }
                else
                {
                    app.SidebarImagePath = "";
                    _client.RequestAppImageAsync(app.Id, true);
                }
            }
        }
    }

    void OnAppImageReceived(int appId, bool sidebar, string ext, string checksum, string base64Data)
    {
        // Called straight from the connection event, so the decode, hash and write run on that
        // thread and only the collection updates go through Dispatch.
        var dir = AppImageCacheDir;
        try
        {
            Directory.CreateDirectory(dir);
            // The extension comes from the server, so the joined name still passes through
            // CachedFilePath. A name that resolves outside the folder is dropped.
            var localPath = CachedFilePath(dir, sidebar ? $"{appId}_sidebar{ext}" : $"{appId}{ext}");
            if (localPath == null) return;
            var bytes = Convert.FromBase64String(base64Data);
            // A non-empty checksum must match the received bytes, or nothing is written and the
            // path stays empty.
            if (!string.IsNullOrEmpty(checksum))
            {
                var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
                if (actual != checksum) return;
            }
            File.WriteAllBytes(localPath, bytes);
            // The verified hash is recorded, so the next app list does not rehash this file.
            if (!string.IsNullOrEmpty(checksum)) UpdateChecksumCache(localPath, checksum);
            Dispatch(() =>
            {
                var app = Apps.FirstOrDefault(a => a.Id == appId);
                // SidebarApps is filled from the same Apps items, so both lookups often return one
                // object and the double assignment does no harm.
                var sidebarApp = SidebarApps.FirstOrDefault(a => a.Id == appId);
                if (sidebar)
                {
                    if (app != null) app.SidebarImagePath = localPath;
                    if (sidebarApp != null) sidebarApp.SidebarImagePath = localPath;
                }
                else
                {
                    if (app != null) app.ImagePath = localPath;
                    if (sidebarApp != null) sidebarApp.ImagePath = localPath;
                }
                // Persists the local paths, so the next start shows images before the server
                // answers.
                SaveAppCache();
            });
        }
        catch { }
    }

    public void ApplyMemberAccentColor(string combined)
    {
        // The input is "primary|secondary" or just "primary". Blank input changes nothing.
        if (string.IsNullOrWhiteSpace(combined)) return;
        var parts     = combined.Split('|');
        var primary   = parts[0].Trim();
        // Without a second part, the secondary becomes the first palette color that differs from
        // the primary. For example, "#123456" pairs with the palette's first entry.
        var secondary = parts.Length > 1
            ? parts[1].Trim()
            : (_accentPalette.Length == 0
                ? primary
                : _accentPalette.FirstOrDefault(c => c != primary) ?? _accentPalette[1]);
        // A secondary equal to the primary, as in "#A|#A", is replaced the same way, so the two
        // accents always differ while the palette has an entry that differs.
        if (secondary == primary)
            secondary = _accentPalette.FirstOrDefault(c => c != primary) ?? primary;

        // The theme is cloned and reassigned, not edited in place, so the CurrentTheme setter sees
        // a new reference and refreshes the brushes.
        var t = CloneTheme(CurrentTheme);
        t.AccentColor  = primary;
        t.AccentColor2 = secondary;
        CurrentTheme = t;
        // Stored so ReapplyMemberColorsIfActive can put these accents back over a later server
        // theme.
        MemberAccentColor    = primary;
        MemberAccentColor2   = secondary;
    }

    /// <summary>
    /// The fallback secondaries, in order of preference.
    /// </summary>
    private static readonly string[] _accentPalette =
    {
        "#7C5CFF", "#2BE08B", "#27C2E0", "#E26DFF", "#FFB02E"
    };

    public void ApplyTheme(ClientThemeConfig theme)
    {
        // The server's version is kept and cached with its own file names. Local paths are set
        // only on the clones below.
        _serverTheme = CloneTheme(theme);
        SaveThemeCache();
        // A null list from the server becomes empty.
        AllowedAccentColors = theme.AllowedAccentColors ?? new();

        if (theme.Background == BackgroundStyle.Image
            && !string.IsNullOrWhiteSpace(theme.ImagePath))
        {
            // An image name that resolves outside the cache folder gives null. The theme is then
            // applied with an empty path, and the download below returns early for the same
            // reason.
            var localPath = CachedFilePath(BackgroundImageCacheDir, theme.ImagePath);
            // The cached file is used when it exists and either no checksum was sent or the cached
            // hash matches. Otherwise it is downloaded again.
            if (localPath != null && File.Exists(localPath) && (string.IsNullOrEmpty(theme.ImageChecksum) || GetCachedChecksum(localPath) == theme.ImageChecksum))
            {
                var t = CloneTheme(theme); t.ImagePath = localPath;
                CurrentTheme = t;
                ReapplyMemberColorsIfActive();
            }
            else
            {
                // The theme is applied at once with an empty path. The final chunk handler later
                // swaps in the local file if the background style is still Image.
                var t = CloneTheme(theme); t.ImagePath = "";
                CurrentTheme = t;
                ReapplyMemberColorsIfActive();
                // Not awaited. Any failure is caught inside the download method.
                DownloadBackgroundImageAsync(theme);
            }
        }
        else if (theme.Background == BackgroundStyle.Video
            && !string.IsNullOrWhiteSpace(theme.VideoPath))
        {
            // Video backgrounds follow the same cache-or-download path in their own folder.
            var localPath = CachedFilePath(BackgroundVideoCacheDir, theme.VideoPath);
            if (localPath != null && File.Exists(localPath) && (string.IsNullOrEmpty(theme.VideoChecksum) || GetCachedChecksum(localPath) == theme.VideoChecksum))
            {
                var t = CloneTheme(theme); t.VideoPath = localPath;
                CurrentTheme = t;
                ReapplyMemberColorsIfActive();
            }
            else
            {
                var t = CloneTheme(theme); t.VideoPath = "";
                CurrentTheme = t;
                ReapplyMemberColorsIfActive();
                DownloadBackgroundVideoAsync(theme);
            }
        }
        else
        {
            // Other background styles need no files, so the server's object is applied as is.
            CurrentTheme = theme;
            ReapplyMemberColorsIfActive();
        }
    }

    /// <summary>
    /// Server themes carry their own accents, so after each theme change the member's chosen
    /// accents are laid back on top.
    /// </summary>
    void ReapplyMemberColorsIfActive()
    {
        // No member accent is set after logout, so server accents then stand.
        if (string.IsNullOrEmpty(MemberAccentColor)) return;
        var t = CloneTheme(CurrentTheme);
        t.AccentColor  = MemberAccentColor;
        // A member with no secondary keeps the theme's AccentColor2.
        t.AccentColor2 = string.IsNullOrEmpty(MemberAccentColor2) ? t.AccentColor2 : MemberAccentColor2;
        CurrentTheme = t;
    }

    void UpdateAccentBrushes()
    {
        // Any exception from ThemeEngine.Apply is swallowed, so setting CurrentTheme cannot throw.
        try
        {
            var accent = _currentTheme.AccentColor;
            var accent2 = _currentTheme.AccentColor2;
            ThemeEngine.Apply(accent, accent2);
        }
        catch { }
    }

    /// <summary>
    /// The one image download in flight. The chunk handler accepts only chunks whose FileName
    /// equals _imageDownloadFileName.
    /// </summary>
    FileStream? _imageDownloadStream;
    string? _imageDownloadFileName;
    string? _imageDownloadTempPath;

    async Task DownloadBackgroundImageAsync(ClientThemeConfig theme)
    {
        try
        {
            // A new request abandons the previous one: its stream is closed and its partial file
            // deleted.
            if (_imageDownloadStream != null)
            {
                _imageDownloadStream.Dispose();
                _imageDownloadStream = null;
                if (_imageDownloadTempPath != null && File.Exists(_imageDownloadTempPath))
                    try { File.Delete(_imageDownloadTempPath); } catch { }
            }

            Directory.CreateDirectory(BackgroundImageCacheDir);
            // Bytes go to a ".part" file beside the target, for example "bg.jpg.part". Both the
            // temp name and the final name must stay inside the folder.
            var tempPath = CachedFilePath(BackgroundImageCacheDir, theme.ImagePath! + ".part");
            if (tempPath == null || CachedFilePath(BackgroundImageCacheDir, theme.ImagePath!) == null) return;
            // FileMode.Create would truncate anyway. The delete also clears a leftover from an
            // interrupted run.
            if (File.Exists(tempPath)) File.Delete(tempPath);

            _imageDownloadFileName = theme.ImagePath;
            _imageDownloadTempPath = tempPath;
            _imageDownloadStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write);
            // The chunks come back through BackgroundImageChunkReceived, which is dispatched to
            // OnBackgroundImageChunkReceived.
            await _client.RequestBackgroundImageAsync(theme.ImagePath!);
        }
        catch
        {
            // Clearing the fields makes any later chunks for this file be ignored.
            _imageDownloadStream?.Dispose();
            _imageDownloadStream = null;
            _imageDownloadFileName = null;
            _imageDownloadTempPath = null;
        }
    }

    void OnBackgroundImageChunkReceived(BackgroundVideoChunk chunk)
    {
        // Runs on the UI thread. Chunks for another file, or chunks arriving when no download is
        // open, are dropped.
        if (_imageDownloadStream == null || chunk.FileName != _imageDownloadFileName) return;
        try
        {
            var data = Convert.FromBase64String(chunk.Data);
            // Data is appended in arrival order, and ChunkIndex is never used as an offset, so the
            // chunks must arrive in sequence.
            _imageDownloadStream.Write(data, 0, data.Length);

            // Only the last chunk finishes the download. For example, with TotalChunks 4, indexes
            // 0 to 2 return here and index 3 goes on.
            if (chunk.ChunkIndex < chunk.TotalChunks - 1) return;

            // The stream is closed before hashing, so every byte is flushed and the file can be
            // read and moved.
            _imageDownloadStream.Dispose();
            _imageDownloadStream = null;
            var tempPath = _imageDownloadTempPath!;
            _imageDownloadFileName = null;
            _imageDownloadTempPath = null;

            // The checksum comes with the final chunk. On a mismatch the file is deleted and the
            // theme keeps its empty path.
            if (!string.IsNullOrEmpty(chunk.Checksum) && ComputeChecksum(tempPath) != chunk.Checksum)
            {
                File.Delete(tempPath);
                return;
            }

            var localPath = CachedFilePath(BackgroundImageCacheDir, chunk.FileName);
            if (localPath == null)
            {
                File.Delete(tempPath);
                return;
            }
            // The old copy is deleted first, because File.Move without the overwrite flag throws
            // when the target exists.
            if (File.Exists(localPath)) File.Delete(localPath);
            File.Move(tempPath, localPath);
            // The hash was just checked, so it is recorded without rereading the file.
            if (!string.IsNullOrEmpty(chunk.Checksum)) UpdateChecksumCache(localPath, chunk.Checksum!);

            // The path is swapped in only if the background style is still Image, since another
            // theme may have arrived during the download.
            if (CurrentTheme.Background == BackgroundStyle.Image)
            {
                var t = CloneTheme(CurrentTheme);
                t.ImagePath = localPath;
                t.ImageChecksum = chunk.Checksum;
                CurrentTheme = t;
            }
        }
        catch
        {
            // Any failure closes the stream and removes the partial file, so the next request
            // starts clean.
            _imageDownloadStream?.Dispose();
            _imageDownloadStream = null;
            _imageDownloadFileName = null;
            if (_imageDownloadTempPath != null)
            {
                if (File.Exists(_imageDownloadTempPath))
                    try { File.Delete(_imageDownloadTempPath); } catch { }
                _imageDownloadTempPath = null;
            }
        }
    }

    /// <summary>
    /// These three fields mirror the image download's fields, so one image and one video download
    /// can run at the same time.
    /// </summary>
    FileStream? _videoDownloadStream;
    string? _videoDownloadFileName;
    string? _videoDownloadTempPath;

    /// <summary>
    /// Same steps as DownloadBackgroundImageAsync, against the video folder and the video fields.
    /// </summary>
    async Task DownloadBackgroundVideoAsync(ClientThemeConfig theme)
    {
        try
        {
            // A new video request closes and deletes the partial file of the previous one.
            if (_videoDownloadStream != null)
            {
                _videoDownloadStream.Dispose();
                _videoDownloadStream = null;
                if (_videoDownloadTempPath != null && File.Exists(_videoDownloadTempPath))
                    try { File.Delete(_videoDownloadTempPath); } catch { }
            }

            Directory.CreateDirectory(BackgroundVideoCacheDir);
            // For example, "loop.mp4" downloads to "loop.mp4.part" in BackgroundVideos.
            var tempPath = CachedFilePath(BackgroundVideoCacheDir, theme.VideoPath! + ".part");
            if (tempPath == null || CachedFilePath(BackgroundVideoCacheDir, theme.VideoPath!) == null) return;
            if (File.Exists(tempPath)) File.Delete(tempPath);

            _videoDownloadFileName = theme.VideoPath;
            _videoDownloadTempPath = tempPath;
            _videoDownloadStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write);
            await _client.RequestBackgroundVideoAsync(theme.VideoPath!);
        }
        catch
        {
            // The fields are cleared so later chunks for this file are ignored.
            _videoDownloadStream?.Dispose();
            _videoDownloadStream = null;
            _videoDownloadFileName = null;
            _videoDownloadTempPath = null;
        }
    }

    void OnBackgroundVideoChunkReceived(BackgroundVideoChunk chunk)
    {
        // Chunks must match the open download's file name and arrive in order, as for images.
        if (_videoDownloadStream == null || chunk.FileName != _videoDownloadFileName) return;
        try
        {
            var data = Convert.FromBase64String(chunk.Data);
            _videoDownloadStream.Write(data, 0, data.Length);

            // Only the chunk whose index is TotalChunks − 1 finishes the download.
            if (chunk.ChunkIndex < chunk.TotalChunks - 1) return;

            _videoDownloadStream.Dispose();
            _videoDownloadStream = null;
            var tempPath = _videoDownloadTempPath!;
            _videoDownloadFileName = null;
            _videoDownloadTempPath = null;

            // A checksum mismatch deletes the temp file and leaves the theme without a video path.
            if (!string.IsNullOrEmpty(chunk.Checksum) && ComputeChecksum(tempPath) != chunk.Checksum)
            {
                File.Delete(tempPath);
                return;
            }

            var localPath = CachedFilePath(BackgroundVideoCacheDir, chunk.FileName);
            if (localPath == null)
            {
                File.Delete(tempPath);
                return;
            }
            // The old file is deleted first, since File.Move would throw if the target exists.
            if (File.Exists(localPath)) File.Delete(localPath);
            File.Move(tempPath, localPath);
            if (!string.IsNullOrEmpty(chunk.Checksum)) UpdateChecksumCache(localPath, chunk.Checksum!);

            // Update the theme to point at the downloaded file
            if (CurrentTheme.Background == BackgroundStyle.Video)
            {
                var t = CloneTheme(CurrentTheme);
                t.VideoPath = localPath;
                t.VideoChecksum = chunk.Checksum;
                CurrentTheme = t;
            }
        }
        catch
        {
            // Any failure closes the stream, clears the fields and deletes the partial file.
            _videoDownloadStream?.Dispose();
            _videoDownloadStream = null;
            _videoDownloadFileName = null;
            if (_videoDownloadTempPath != null)
            {
                if (File.Exists(_videoDownloadTempPath))
                    try { File.Delete(_videoDownloadTempPath); } catch { }
                _videoDownloadTempPath = null;
            }
        }
    }

    // ── State ──
    ClientState _state = ClientState.Connecting;
    /// <summary>
    /// Transitions are logged only when the value changes, but notifications are raised on every
    /// set. A new State-derived property must be raised here too.
    /// </summary>
    public ClientState State
    {
        get => _state;
        set
        {
            if (_state != value) DbgLog($"STATE {_state} → {value} | member='{_memberName}' rem={_timeRemaining} online={_isServerOnline}");
            _state = value;
            OnP();
            // IsLockScreen also depends on IsSecretOpen, and that setter raises it as well.
            OnP(nameof(IsConnecting)); OnP(nameof(IsLockScreen)); OnP(nameof(IsFirstLogin));
            OnP(nameof(IsActiveSession)); OnP(nameof(IsGuest)); OnP(nameof(IsNotGuest)); OnP(nameof(IsLocked)); OnP(nameof(IsSecretOpen));
            OnP(nameof(IsEmployeePanel));
            OnP(nameof(IsTopmost));
            OnP(nameof(CanTransferBalance));
            OnP(nameof(CanGiftOffer));
            OnP(nameof(ShowRewardsSection));
            // Leaving ActiveSession turns off local ticking and the offline banner.
            OnP(nameof(NeedsLocalTick)); OnP(nameof(ShowOfflineBanner));
            OnP(nameof(IsPersonalFilesSyncing));
        }
    }
    public bool IsConnecting        => State == ClientState.Connecting;
    /// <summary>
    /// The lock screen hides while the staff login overlay is open, even in the LockScreen state.
    /// </summary>
    public bool IsLockScreen        => State == ClientState.LockScreen && !_secretOpen;
    public bool IsFirstLogin        => State == ClientState.FirstLogin;
    public bool IsActiveSession     => State == ClientState.ActiveSession;
    /// <summary>
    /// True while personal files sync after login (SyncingIn) or before logout (SyncingOut).
    /// </summary>
    public bool IsPersonalFilesSyncing => State == ClientState.SyncingOut || State == ClientState.SyncingIn;

    string? _pufSyncTitle;
    string? _pufSyncStatus;
    public string? PersonalFilesSyncTitle
    {
        get => _pufSyncTitle;
        set { _pufSyncTitle = value; OnP(); }
    }
    public string? PersonalFilesSyncStatus
    {
        get => _pufSyncStatus;
        set { _pufSyncStatus = value; OnP(); }
    }

    /// <summary>
    /// Called from the personal-files helper, possibly off the UI thread, so the status is set
    /// through Dispatch.
    /// </summary>
    void UpdatePersonalFilesSyncStatus(string status) => Dispatch(() => PersonalFilesSyncStatus = status);

    bool _isGuestSession;
    /// <summary>
    /// Both guest flags read IsActiveSession, so they are false while a login is still syncing in.
    /// </summary>
    public bool IsGuest           => IsActiveSession && _isGuestSession;
    public bool IsNotGuest        => IsActiveSession && !IsGuest;
    public bool IsLocked            => State == ClientState.Locked;
    public bool IsEmployeePanel     => State == ClientState.EmployeePanel;
    /// <summary>
    /// Null lets the state decide; true or false forces the window on or off top. Task manager
    /// access and app launches set it for a while.
    /// </summary>
    bool? _topmostOverride;
    /// <summary>
    /// The state to return to when the staff panel closes. Lock and unlock events arriving while
    /// the panel is open edit this value instead of State.
    /// </summary>
    ClientState _stateBeforePanel;
    /// <summary>
    /// With no override, every state except ActiveSession keeps the window on top.
    /// </summary>
    public bool IsTopmost           => _topmostOverride ?? State != ClientState.ActiveSession;
    void ResetTopmostOverride() { _topmostOverride = null; OnP(nameof(IsTopmost)); }

    bool _isSplashVisible = true;
    public bool IsSplashVisible { get => _isSplashVisible; private set { _isSplashVisible = value; OnP(nameof(IsSplashVisible)); } }

    string _splashStatus = "Preparing...";
    public string SplashStatus { get => _splashStatus; private set { _splashStatus = value; OnP(nameof(SplashStatus)); } }

    double _splashProgress;
    public double SplashProgress { get => _splashProgress; private set { _splashProgress = value; OnP(nameof(SplashProgress)); } }

    private void ShowSplash(string status, double progress = 0)
    {
        SplashStatus = status;
        SplashProgress = progress;
        IsSplashVisible = true;
    }

    /// <summary>
    /// The startup splash closes only once apps, theme and cache priming have each reported. The
    /// ComputerLocked handler sets all three at once to force the splash away.
    /// </summary>
    bool _splashDismissed;
    bool _splashAppsLoaded;
    bool _splashThemeLoaded;
    bool _splashCachePrimed;

    // Warms the reference-data cache (products / categories / apps), then lets
    // the startup splash close once apps, theme and cache have all landed.
    async Task PrimeCacheForSplashAsync()
    {
        // Splash progress is reported only until the startup splash has been dismissed.
        if (!_splashDismissed)
        {
            SplashService.SetModule(7, SplashModulePhase.Loading);
            SplashService.SetStatus("Caching reference data...");
        }
        try
        {
            // The three reference caches load in parallel.
            await Task.WhenAll(
                _cache.Products.GetAsync(),
                _cache.AppCategories.GetAsync(),
                _cache.Apps.GetAsync());
        }
        catch (Exception ex) { DbgLog("PrimeCacheForSplash: " + ex.GetType().Name + ": " + ex.Message); }
        // This is set even after a failure, so a failed prime cannot keep the splash open.
        _splashCachePrimed = true;
        if (!_splashDismissed)
        {
            SplashService.SetModule(7, SplashModulePhase.Done);
            // The method can resume on a thread-pool thread when the retry timer started it, so
            // the dismissal is dispatched.
            Dispatch(TryDismissStartupSplash);
        }
    }

    void TryDismissStartupSplash()
    {
        // Safe to call repeatedly. It acts only on the first call that finds all three flags set.
        if (_splashDismissed || !_splashAppsLoaded || !_splashThemeLoaded || !_splashCachePrimed)
            return;
        _splashDismissed = true;
        SplashService.SignalComplete();
        HideSplash();
    }

    private void HideSplash()
    {
        IsSplashVisible = false;
    }

    // ── Lock ──
    string? _lockReason;
    /// <summary>
    /// The reason code from the server. Icon, title and message are all switch lookups on it.
    /// </summary>
    public string? LockReason
    {
        get => _lockReason;
        set
        {
            _lockReason = value;
            // All three texts are computed from _lockReason, so each is raised on change.
            OnP(); OnP(nameof(LockIcon)); OnP(nameof(LockTitle)); OnP(nameof(LockMessage));
        }
    }
    // ── Handshake rejection tracking ──
    bool _handshakeRejected;

    /// <summary>
    /// The reason codes that mean the server refused this device at handshake. Other codes, such as
    /// "reserved", "outoforder" or an admin lock, keep the connection open.
    /// </summary>
    static bool IsHandshakeRejectReason(string? reason)
        => reason is "notfound" or "noclient" or "ipmismatch" or "replaced";
    /// <summary>
    /// Any unknown or null reason falls back to the generic padlock, title and message.
    /// </summary>
    public string LockIcon => _lockReason switch
    {
        "reserved"    => "📌",
        "outoforder"  => "🚫",
        "notfound"    => "🔌",
        "replaced"    => "🔌",
        "ipmismatch"  => "🔌",
        "noclient"    => "🎮",
        _             => "🔒"
    };
    public string LockTitle => _lockReason switch
    {
        "reserved"    => "This PC is Reserved",
        "outoforder"  => "Out of Order",
        "notfound"    => "Device Not Registered",
        "replaced"    => "Connection Replaced",
        "ipmismatch"  => "Device ID Locked to Another PC",
        "noclient"    => "Not a Client Device",
        _             => "Computer Locked"
    };
    public string LockMessage => _lockReason switch
    {
        "reserved"    => "This computer is reserved for an upcoming booking.\nPlease ask staff for assistance.",
        "outoforder"  => "This computer is currently out of service.\nPlease use another computer or contact staff.",
        "notfound"    => "Device ID Set Doesn't match any device on the server.\nAsk an administrator to add this device in the Devices tab.",
        "replaced"    => "Another machine connected using the same Device ID.\nCheck your device number settings.",
        "ipmismatch"  => "This Device ID is bound to a different machine's IP address.\nAsk an administrator to clear the IP binding in the Devices tab.",
        "noclient"    => "This Device ID belongs to a device type that doesn't run the client (e.g. a console).\nAsk an administrator to change this device's type or use a different Device ID.",
        _             => "This computer has been locked by the administrator.\nPlease contact staff for assistance."
    };

    bool _secretOpen;
    public bool IsSecretOpen
    {
        get => _secretOpen;
        // The lock screen is hidden while this overlay is open, so IsLockScreen is raised too.
        set { _secretOpen = value; OnP(); OnP(nameof(IsLockScreen)); }
    }

    string _empUser = ""; public string EmpUser { get => _empUser; set { _empUser = value; OnP(); } }
    string _empPass = ""; public string EmpPass { get => _empPass; set { _empPass = value; OnP(); } }

    string? _secretError; public string? SecretError { get => _secretError; set { _secretError = value; OnP(); OnP(nameof(HasSecretError)); } }
    public bool HasSecretError => !string.IsNullOrEmpty(_secretError);

    // ── Login ──
    string _employeeName = "";
    public string EmployeeName { get => _employeeName; set { _employeeName = value; OnP(); } }

    string _username = "";
    public string Username { get => _username; set { _username = value; OnP(); } }
    string _password = "";
    public string Password { get => _password; set { _password = value; OnP(); } }
    string? _errorMsg;
    /// <summary>
    /// Each non-empty message clears itself after 10 seconds. A newer message cancels the older
    /// timer, so, for example, errors at 0 s and 6 s are cleared at 16 s.
    /// </summary>
    public string? ErrorMessage
    {
        get => _errorMsg;
        set
        {
            // An empty value also cancels a pending clear.
            _errorCts?.Cancel();
            _errorMsg = value;
            OnP(); OnP(nameof(HasError));
            if (!string.IsNullOrEmpty(value))
            {
                _errorCts = new CancellationTokenSource();
                var token = _errorCts.Token;
                // ContinueWith without options runs even when the delay is cancelled, so the token
                // is checked again before clearing.
                Task.Delay(10000, token).ContinueWith(_ => Dispatch(() =>
                {
                    if (!token.IsCancellationRequested) ErrorMessage = "";
                }), TaskScheduler.Default);
            }
        }
    }
    CancellationTokenSource? _errorCts;
    public bool HasError => !string.IsNullOrEmpty(_errorMsg);
    bool _isLoggingIn;
    /// <summary>
    /// Raises CanExecuteChanged so LoginCommand disables while a request is pending. The flag is
    /// reset by the login result, the first-login prompt or a disconnect.
    /// </summary>
    public bool IsLoggingIn { get => _isLoggingIn; set { _isLoggingIn = value; OnP(); LoginCommand.RaiseCanExecuteChanged(); } }

    /// <summary>
    /// Set by OnFirstLoginRequired and sent back by ExecuteFirstLoginSubmit.
    /// </summary>
    int _firstMemberId;
    bool _isPasswordReset;

    string _flUser = ""; public string FlUsername { get => _flUser; set { _flUser = value; OnP(); } }
    string _flName = ""; public string FlFullName { get => _flName; set { _flName = value; OnP(); } }
    string _flPhone = ""; public string FlPhone { get => _flPhone; set { _flPhone = value; OnP(); } }
    string _flBirthDate = ""; public string FlBirthDate { get => _flBirthDate; set { _flBirthDate = value; OnP(); } }
    DateTime? _flBirthDateTime;
    /// <summary>
    /// Keeps the string form in step, for example 9 March 2001 as "2001-03-09". A null date gives
    /// "".
    /// </summary>
    public DateTime? FlBirthDateTime { get => _flBirthDateTime; set { _flBirthDateTime = value; _flBirthDate = value?.ToString("yyyy-MM-dd") ?? ""; OnP(); } }
    string _flPwd = ""; public string FlPwd { get => _flPwd; set { _flPwd = value; OnP(); } }
    string _flPwdC = ""; public string FlPwdConfirm { get => _flPwdC; set { _flPwdC = value; OnP(); } }
    string _flError = ""; public string FlError { get => _flError; set { _flError = value; OnP(); OnP(nameof(HasFlError)); } }
    public bool HasFlError => !string.IsNullOrEmpty(_flError);

    public bool IsPasswordReset { get => _isPasswordReset; set { _isPasswordReset = value; OnP(); } }
    bool _needsProfile;
    public bool NeedsProfileUpdate { get => _needsProfile; set { _needsProfile = value; OnP(); } }
    /// <summary>
    /// The IsPasswordReset setter does not raise this, so OnFirstLoginRequired raises it by hand.
    /// </summary>
    public bool ShowProfileFields => !_isPasswordReset;
    string? _memberName;
    /// <summary>
    /// _isGuestSession must be set before this setter runs, since it decides whether %cafeuser%
    /// becomes "Guest". ApplySession and StartOfflineGuestSession set the flag first.
    /// </summary>
    public string? MemberName { get => _memberName; set { _memberName = value; _currentCafeUser = _isGuestSession ? "Guest" : (value ?? ""); OnP(); OnP(nameof(IsGuest)); OnP(nameof(IsNotGuest)); OnP(nameof(CanTransferBalance)); OnP(nameof(CanGiftOffer)); OnP(nameof(ShowRewardsSection)); OnP(nameof(MemberInitials)); OnP(nameof(MemberDisplayName)); } }
    public string MemberDisplayName => _isGuestSession ? "Guest" : (_memberName ?? "");
    /// <summary>
    /// Gives the uppercased first letter of a member name, "G" for guests, or "?" when there is no
    /// name.
    /// </summary>
    public string MemberInitials => !_isGuestSession && !string.IsNullOrEmpty(_memberName)
        ? _memberName![..1].ToUpperInvariant()
        : _isGuestSession ? "G" : "?";
    string? _sessionType;
    /// <summary>
    /// The cost and balance displays depend on the session type, so they are raised here.
    /// </summary>
    public string? SessionType { get => _sessionType; set { _sessionType = value; OnP(); OnP(nameof(IsPostpaid)); OnP(nameof(IsMember)); OnP(nameof(MemberBalanceAmountDisplay)); OnP(nameof(IsMemberBalanceNegative)); } }
    /// <summary>
    /// The type strings seen in this file are "Postpaid", "Member" and "Prepaid". Only the first
    /// two accrue a session cost.
    /// </summary>
    public bool IsPostpaid => _sessionType == "Postpaid";
    public bool IsMember => _sessionType == "Member";

    /// <summary>
    /// Both are in seconds. _timeRemaining counts down for prepaid sessions and is -1 for an
    /// offline postpaid guest; _elapsed counts up for postpaid ones.
    /// </summary>
    int _timeRemaining;
    int _elapsed;

    decimal _ratePerHour;
    public decimal RatePerHour { get => _ratePerHour; set { _ratePerHour = value; OnP(); } }

    /// <summary>
    /// The first catalog currency applies until the server pushes CurrencyUpdateReceived.
    /// </summary>
    string _currentCurrencyCode = CurrencyCatalog.All[0].Code;
    public string CurrentCurrencyCode
    {
        get => _currentCurrencyCode;
        set
        {
            _currentCurrencyCode = value;
            OnP();
            OnP(nameof(SessionCostDisplay));
            OnP(nameof(OutstandingCostDisplay));
            OnP(nameof(MemberBalanceDisplay));
            OnP(nameof(MemberBalanceAmountDisplay));
            OnP(nameof(RequestProductPriceDisplay));
        }
    }

    decimal _memberBalance;
    public decimal MemberBalance { get => _memberBalance; set { _memberBalance = value; OnP(); OnP(nameof(MemberBalanceAmountDisplay)); OnP(nameof(IsMemberBalanceNegative)); } }
    decimal _transferAvailableBalance;
    public decimal TransferAvailableBalance { get => _transferAvailableBalance; set { _transferAvailableBalance = value; OnP(); OnP(nameof(MemberBalanceDisplay)); } }
    /// <summary>
    /// Shows the transfer-available balance refreshed by the server for the transfer dialog, not
    /// MemberBalance.
    /// </summary>
    public string MemberBalanceDisplay => S("Str.Label.YourBalance") + ": " + MoneyFormatter.Format(_transferAvailableBalance, CurrentCurrencyCode);

    /// <summary>
    /// The running net balance. For example, balance 50, outstanding 5 and a current cost of 12.50
    /// leave 32.50, and anything below zero sets IsMemberBalanceNegative.
    /// </summary>
    decimal NetMemberBalanceAmount => _memberBalance - _outstandingCost - CurrentSessionCostAmount;
    public string MemberBalanceAmountDisplay => MoneyFormatter.Format(NetMemberBalanceAmount, CurrentCurrencyCode);
    public bool IsMemberBalanceNegative => NetMemberBalanceAmount < 0m;

    bool _allowBalanceTransfer;
    public bool AllowBalanceTransfer { get => _allowBalanceTransfer; set { _allowBalanceTransfer = value; OnP(); OnP(nameof(CanTransferBalance)); } }
    /// <summary>
    /// Transfers need a named, non-guest member in an active session and the server's
    /// AllowBalanceTransfer.
    /// </summary>
    public bool CanTransferBalance => IsActiveSession && AllowBalanceTransfer && !string.IsNullOrEmpty(_memberName) && !_isGuestSession;

    bool _showTransferDialog;
    public bool ShowTransferDialog { get => _showTransferDialog; set { _showTransferDialog = value; OnP(); } }
    string _transferDestUsername = "";
    public string TransferDestUsername { get => _transferDestUsername; set { _transferDestUsername = value; OnP(); } }
    string _transferAmount = "";
    public string TransferAmount { get => _transferAmount; set { _transferAmount = value; OnP(); } }
    string? _transferError;
    public string? TransferError { get => _transferError; set { _transferError = value; OnP(); OnP(nameof(HasTransferError)); } }
    public bool HasTransferError => !string.IsNullOrEmpty(_transferError);
    string _transferPassword = "";
    public string TransferPassword { get => _transferPassword; set => Set(ref _transferPassword, value); }

    public RelayCommand OpenTransferDialogCommand { get; private set; } = null!;
    public RelayCommand CloseTransferDialogCommand { get; private set; } = null!;
    public RelayCommand SubmitTransferCommand { get; private set; } = null!;
    public ObservableCollection<MemberOffer> ActiveOffers { get; } = new();

    bool _showGiftDialog;
    public bool ShowGiftDialog { get => _showGiftDialog; set { _showGiftDialog = value; OnP(); } }
    bool _showDimOverlay;
    public bool ShowDimOverlay { get => _showDimOverlay; set { _showDimOverlay = value; OnP(); } }
    string _giftDestUsername = "";
    public string GiftDestUsername { get => _giftDestUsername; set { _giftDestUsername = value; OnP(); } }
    string? _giftError;
    public string? GiftError { get => _giftError; set { _giftError = value; OnP(); OnP(nameof(HasGiftError)); } }
    public bool HasGiftError => !string.IsNullOrEmpty(_giftError);
    MemberOffer? _selectedGiftOffer;
    public MemberOffer? SelectedGiftOffer { get => _selectedGiftOffer; set { _selectedGiftOffer = value; OnP(); } }
    /// <summary>
    /// Gifting also needs the server online, so IsServerOnline raises this.
    /// </summary>
    public bool CanGiftOffer => IsActiveSession && ShowGiftOfferFeature && IsServerOnline && !string.IsNullOrEmpty(_memberName) && !_isGuestSession;
    /// <summary>
    /// The rewards section shows when any one of its three features is visible.
    /// </summary>
    public bool ShowRewardsSection => ShowGameWish || CanGiftOffer || (ShowMilestones && IsNotGuest);
    public RelayCommand OpenGiftDialogCommand { get; private set; } = null!;
    public RelayCommand CloseGiftDialogCommand { get; private set; } = null!;
    public RelayCommand SubmitGiftCommand { get; private set; } = null!;

    string? _bookingWarningText;
    public string? BookingWarningText { get => _bookingWarningText; set { _bookingWarningText = value; OnP(); OnP(nameof(HasBookingWarning)); } }
    public bool HasBookingWarning => !string.IsNullOrEmpty(_bookingWarningText);

    // Auto hides the banner once its own announced end time passes (both for
    // plain "in X minutes" warnings and the in-progress heads-up).
    System.Windows.Threading.DispatcherTimer? _bookingEndTimer;

    /// <summary>
    /// Replaces any pending expiry. An end time already past clears the banner at once. For
    /// example, an end of 14:30 armed at 14:10 fires after 20 minutes.
    /// </summary>
    void ArmBookingExpiry(DateTime end)
    {
        _bookingEndTimer?.Stop();
        var delay = end - DateTime.Now;
        if (delay <= TimeSpan.Zero) { OnBookingExpiry(null, EventArgs.Empty); return; }
        // One DispatcherTimer is reused and ticks on the UI thread. The handler is removed before
        // it is added, so it stays attached exactly once.
        _bookingEndTimer ??= new System.Windows.Threading.DispatcherTimer();
        _bookingEndTimer.Interval = delay;
        _bookingEndTimer.Tick -= OnBookingExpiry;
        _bookingEndTimer.Tick += OnBookingExpiry;
        _bookingEndTimer.Start();
    }

    void OnBookingExpiry(object? sender, EventArgs e)
    {
        // One-shot: the timer stops on its first tick.
        _bookingEndTimer?.Stop();
        BookingWarningText = "";
        // Resetting the sound bucket lets the next booking's 30- and 10-minute warnings speak
        // again.
        _lastBookingSoundBucket = int.MaxValue;
    }

    bool _isServerOnline;
    public bool IsServerOnline
    {
        get => _isServerOnline;
        // Several features hide while offline, and their getters AND their flag with
        // IsServerOnline, so all of them are raised here.
        set { _isServerOnline = value; OnP(); OnP(nameof(OfflineStatusText)); OnP(nameof(ShowOfflineBanner)); OnP(nameof(NeedsLocalTick)); OnP(nameof(ShowBookSeat)); OnP(nameof(ShowTransactions)); OnP(nameof(ShowMilestones)); OnP(nameof(ShowGameWish)); OnP(nameof(ShowOnlineMembers)); OnP(nameof(CanGiftOffer)); OnP(nameof(ShowRewardsSection)); }
    }
    /// <summary>
    /// The offline banner shows only during a session.
    /// </summary>
    public bool ShowOfflineBanner => IsActiveSession && !IsServerOnline;
    /// <summary>
    /// Time is counted locally while the server is away. A session started offline keeps id -1 and
    /// keeps counting locally after a reconnect until a server session replaces it.
    /// </summary>
    public bool NeedsLocalTick => IsActiveSession && (!IsServerOnline || _activeSessionId == -1);
    DateTime _offlineStart;
    int _offlineSeconds;
    /// <summary>
    /// Shows how long this session has run without the server.
    /// </summary>
    public string OfflineStatusText => $"⚠ Server offline — session running locally ({FormatSeconds(_offlineSeconds)})";
    /// <summary>
    /// For example, 45 gives "45s", 125 gives "2m 5s" and 3725 gives "1h 2m".
    /// </summary>
    static string FormatSeconds(int s) => s < 60 ? $"{s}s" : s < 3600 ? $"{s / 60}m {s % 60}s" : $"{s / 3600}h {s % 3600 / 60}m";

    public string TimeDisplay
    {
        get
        {
            if (IsPostpaid)
            {
                // A postpaid session counts up from _elapsed. While that is still 0, it uses
                // wall-clock time since _sessionStart.
                var ts = TimeSpan.FromSeconds(_elapsed > 0 ? _elapsed : (int)(DateTime.Now - _sessionStart).TotalSeconds);
                // The hours come from TotalHours, so they can pass 24.
                return $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }
            var ts2 = TimeSpan.FromSeconds(_timeRemaining);
            // Prepaid time drops the hour field under an hour. For example, 3725 shows "01:02:05"
            // and 305 shows "05:05".
            return ts2.TotalHours >= 1
                ? $"{(int)ts2.TotalHours:D2}:{ts2.Minutes:D2}:{ts2.Seconds:D2}"
                : $"{ts2.Minutes:D2}:{ts2.Seconds:D2}";
        }
    }

    /// <summary>
    /// Once the server pushes a cost, it replaces the local estimate. Session start and stop clear
    /// it.
    /// </summary>
    decimal? _serverPushedCost;
    decimal CurrentSessionCostAmount
    {
        get
        {
            // Prepaid sessions cost nothing here, because their time is already paid for.
            if (!IsPostpaid && !IsMember) return 0m;
            if (_serverPushedCost.HasValue) return _serverPushedCost.Value;
            if (_ratePerHour == 0) return 0m;
            var seconds = _elapsed > 0 ? _elapsed : (int)(DateTime.Now - _sessionStart).TotalSeconds;
            // A local estimate. For example, 5400 seconds at 4.00 per hour gives 6.00.
            return seconds * _ratePerHour / 3600m;
        }
    }

    public string SessionCostDisplay
    {
        get
        {
            // Only postpaid sessions show a running cost.
            if (!IsPostpaid) return "";
            if (_serverPushedCost.HasValue) return MoneyFormatter.Format(_serverPushedCost.Value, CurrentCurrencyCode);
            if (_ratePerHour == 0) return "";
            // The "~" marks a locally estimated cost, as opposed to one pushed by the server.
            return "~" + MoneyFormatter.Format(CurrentSessionCostAmount, CurrentCurrencyCode);
        }
    }

    decimal _outstandingCost;
    /// <summary>
    /// Shown only for postpaid sessions with an outstanding amount above zero.
    /// </summary>
    public string OutstandingCostDisplay => IsPostpaid && _outstandingCost > 0
        ? MoneyFormatter.Format(_outstandingCost, CurrentCurrencyCode)
        : "";

    public bool HasOutstandingCost => IsPostpaid && _outstandingCost > 0;

    /// <summary>
    /// Prepaid only, with 1 to 600 seconds left. For example, 600 is true while 601 and 0 are
    /// false.
    /// </summary>
    public bool TimeWarning => !IsPostpaid && _timeRemaining > 0 && _timeRemaining <= 600;
    DateTime _sessionStart;

    /// <summary>
    /// The warning value seen last time. The 10-minute sound plays only when the value rises from
    /// false to true.
    /// </summary>
    bool _prevTimeWarning;
    /// <summary>
    /// The smallest booking threshold already spoken. int.MaxValue means none yet.
    /// </summary>
    int _lastBookingSoundBucket = int.MaxValue;

    /// <summary>
    /// Only apps whose executable resolves on disk, or that have no executable path, are kept. The
    /// other collections are views built from this list and _allCategories.
    /// </summary>
    public ObservableCollection<ClientApp> Apps { get; } = new();
    public ObservableCollection<AppCategory> AppCategories { get; } = new();
    public ObservableCollection<ClientApp> DisplayedApps { get; } = new();
    public ObservableCollection<AppCategory> SubCategories { get; } = new();
    public ObservableCollection<ClientApp> SidebarApps { get; } = new();
    public ObservableCollection<Product> AvailableProducts { get; } = new();
    public ObservableCollection<NewsItem> NewsItems { get; } = new();
    public ObservableCollection<LeaderboardEntry> LeaderboardEntries { get; } = new();
    public ObservableCollection<LeaderboardGame> LeaderboardGames { get; } = new();

    /// <summary>
    /// Every category from the server, including subcategories and the sidebar category.
    /// AppCategories holds only the visible top-level ones.
    /// </summary>
    readonly List<AppCategory> _allCategories = new();

    // ── Client feature flags ──
    bool _enableNews;
    public bool EnableNews { get => _enableNews; set { _enableNews = value; OnP(); } }

    bool _enableLeaderboard;
    public bool EnableLeaderboard { get => _enableLeaderboard; set { _enableLeaderboard = value; OnP(); } }

    /// <summary>
    /// Kept from the feature flags for the booking dialog. A zero or negative count leaves the
    /// previous value.
    /// </summary>
    int _totalComputers;
    Dictionary<int, string> _computerNames = new();

    bool _showTransactions;
    /// <summary>
    /// The getter ANDs the flag with IsServerOnline. The setter raises only this property, while
    /// IsServerOnline's setter raises it when connectivity changes.
    /// </summary>
    public bool ShowTransactions { get => _showTransactions && IsServerOnline; set { _showTransactions = value; OnP(); } }
    bool _showMilestones;
    public bool ShowMilestones { get => _showMilestones && IsServerOnline; set { _showMilestones = value; OnP(); OnP(nameof(ShowRewardsSection)); } }
    bool _showHardwareInfo;
    public bool ShowHardwareInfo { get => _showHardwareInfo; set { _showHardwareInfo = value; OnP(); } }
    bool _showBookSeat;
    public bool ShowBookSeat { get => _showBookSeat && IsServerOnline; set { _showBookSeat = value; OnP(); } }
    bool _showGiftOfferFeature;
    public bool ShowGiftOfferFeature { get => _showGiftOfferFeature; set { _showGiftOfferFeature = value; OnP(); OnP(nameof(CanGiftOffer)); OnP(nameof(ShowRewardsSection)); } }
    bool _showGameWish;
    public bool ShowGameWish { get => _showGameWish && IsServerOnline; set { _showGameWish = value; OnP(); OnP(nameof(ShowRewardsSection)); } }
    bool _showProductOrdering;
    public bool ShowProductOrdering { get => _showProductOrdering; set { _showProductOrdering = value; OnP(); } }
    bool _showOnlineMembers;
    public bool ShowOnlineMembers { get => _showOnlineMembers && IsServerOnline; set { _showOnlineMembers = value; OnP(); } }
    bool _showHelpRequest;
    public bool ShowHelpRequest { get => _showHelpRequest; set { _showHelpRequest = value; OnP(); } }
    bool _showAccentColorPicker;
    public bool ShowAccentColorPicker { get => _showAccentColorPicker; set { _showAccentColorPicker = value; OnP(); OnP(nameof(CanPickAccentColor)); } }
    /// <summary>
    /// Only mirrors ShowAccentColorPicker.
    /// </summary>
    public bool CanPickAccentColor => ShowAccentColorPicker;

    bool _soundRemaining10mEnabled;
    bool _soundMessageFromAdminEnabled;
    bool _soundBooking30mEnabled;
    bool _soundBooking10mEnabled;
    bool _allowReplyToMessages;

    //rules
    private const int RulesAcceptDelaySeconds = 15;
    /// <summary>
    /// The countdown timer of the forced rules gate. Its Elapsed event runs on the thread pool.
    /// </summary>
    private System.Timers.Timer? _rulesTimer;
    bool _showRulesButton;
    public bool ShowRulesButton { get => _showRulesButton; set { _showRulesButton = value; OnP(); } }
    string _rulesText = "";
    public string RulesText { get => _rulesText; set { _rulesText = value; OnP(); } }
    bool _showRulesGate;
    public bool ShowRulesGate { get => _showRulesGate; set { _showRulesGate = value; OnP(); } }

    bool _isViewingRulesOnly;
    public bool IsViewingRulesOnly { get => _isViewingRulesOnly; set { _isViewingRulesOnly = value; OnP(); } }
    int _rulesSecondsLeft;
    public int RulesSecondsLeft
    {
        get => _rulesSecondsLeft;
        set { _rulesSecondsLeft = value; OnP(); OnP(nameof(CanAcceptRules)); OnP(nameof(RulesAcceptButtonLabel)); }
    }
    /// <summary>
    /// The accept button unlocks once the countdown reaches zero.
    /// </summary>
    public bool CanAcceptRules => RulesSecondsLeft <= 0;
    /// <summary>
    /// For example, "Accept (12)" during the countdown and "Accept" after it.
    /// </summary>
    public string RulesAcceptButtonLabel => CanAcceptRules ? "Accept" : $"Accept ({RulesSecondsLeft})";

    private void ShowForcedRulesGate()
    {
        // A forced gate: unlike View Rules, the member must wait out the 15-second countdown
        // before accepting.
        IsViewingRulesOnly = false;
        ShowRulesGate = true;
        RulesSecondsLeft = RulesAcceptDelaySeconds;
        // Any previous countdown is stopped and disposed, so a second gate cannot tick twice per
        // second.
        _rulesTimer?.Stop();
        _rulesTimer?.Dispose();
        _rulesTimer = new System.Timers.Timer(1000) { AutoReset = true };
        _rulesTimer.Elapsed += (_, _) =>
            Dispatch(() =>
            {
                // Decremented on the UI thread. The timer stops itself at zero.
                if (RulesSecondsLeft > 0) RulesSecondsLeft--;
                if (RulesSecondsLeft <= 0) _rulesTimer?.Stop();
            });
        _rulesTimer.Start();
    }

    bool _showNewsPopup;
    public bool ShowNewsPopup { get => _showNewsPopup; set { _showNewsPopup = value; OnP(); } }
    bool _showLeaderboardPopup;
    public bool ShowLeaderboardPopup { get => _showLeaderboardPopup; set { _showLeaderboardPopup = value; OnP(); } }
    bool _showHelpPopup;
    public bool ShowHelpPopup { get => _showHelpPopup; set { _showHelpPopup = value; OnP(); } }
    string _helpMessage = "";
    public string HelpMessage { get => _helpMessage; set { _helpMessage = value; OnP(); } }

    /// <summary>
    /// Starts at MinValue, so the first help request is never held back by the cooldown.
    /// </summary>
    DateTime _lastHelpSent = DateTime.MinValue;

    public RelayCommand ToggleNewsPopupCommand { get; }
    public RelayCommand ToggleLeaderboardPopupCommand { get; }
    public RelayCommand ToggleHelpPopupCommand { get; }
    public RelayCommand OpenTransactionsCommand { get; }
    public RelayCommand OpenOnlineMembersCommand { get; }
    public RelayCommand OpenMilestoneCommand { get; }
    public RelayCommand OpenHardwareInfoCommand { get; }
    public RelayCommand OpenPingCommand { get; }
    public RelayCommand OpenBookingCommand { get; }
    public RelayCommand OpenAccentColorCommand { get; }
    public RelayCommand OpenGameWishCommand { get; }
    public RelayCommand SendHelpCommand { get; }
    public RelayCommand ToggleLeaderboardOptOutCommand { get; }

    bool _leaderboardOptOut;
    public bool LeaderboardOptOut { get => _leaderboardOptOut; set { _leaderboardOptOut = value; OnP(); } }

    string? _memberAccentColor;
    public string? MemberAccentColor { get => _memberAccentColor; set { _memberAccentColor = value; OnP(); } }
    string? _memberAccentColor2;
    public string? MemberAccentColor2 { get => _memberAccentColor2; set { _memberAccentColor2 = value; OnP(); } }
    List<string> _allowedAccentColors = new();
    public List<string> AllowedAccentColors { get => _allowedAccentColors; set { _allowedAccentColors = value; OnP(); } }

    LeaderboardPeriod _leaderboardPeriod = LeaderboardPeriod.Weekly;
    /// <summary>
    /// Changing the period asks for that period's board only when a game is selected.
    /// </summary>
    public LeaderboardPeriod LeaderboardPeriod
    {
        get => _leaderboardPeriod;
        set
        {
            _leaderboardPeriod = value;
            OnP();
            OnP(nameof(IsWeeklySelected));
            OnP(nameof(IsMonthlySelected));
            // The response lands in LeaderboardDataReceived, which drops it if the selection has
            // changed since.
            if (_selectedLeaderboardGame != null)
                _ = _client.RequestLeaderboardAsync(value, SelectedLeaderboardAppId);
        }
    }
    public bool IsWeeklySelected => LeaderboardPeriod == LeaderboardPeriod.Weekly;
    public bool IsMonthlySelected => LeaderboardPeriod == LeaderboardPeriod.Monthly;

    LeaderboardGame? _selectedLeaderboardGame;
    /// <summary>
    /// Selecting a game requests its board for the current period. Clearing the selection sends
    /// nothing.
    /// </summary>
    public LeaderboardGame? SelectedLeaderboardGame
    {
        get => _selectedLeaderboardGame;
        set
        {
            _selectedLeaderboardGame = value;
            OnP();
            if (value != null)
                _ = _client.RequestLeaderboardAsync(LeaderboardPeriod, SelectedLeaderboardAppId);
        }
    }
    /// <summary>
    /// Null when no game is selected.
    /// </summary>
    private int? SelectedLeaderboardAppId => _selectedLeaderboardGame?.Id;

    AppCategory? _selectedCategory;
    public AppCategory? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // A new category resets the subcategory and the search.
            _selectedCategory = value;
            OnP();
            _selectedSubCategory = null;
            OnP(nameof(SelectedSubCategory));
            // Setting SearchQuery already rebuilds the grid, but with the old subcategories. The
            // RefreshDisplayedApps call after RefreshSubCategories is the one that counts.
            SearchQuery = "";
            RefreshSubCategories();
            RefreshDisplayedApps();
        }
    }

    AppCategory? _selectedSubCategory;
    public AppCategory? SelectedSubCategory
    {
        get => _selectedSubCategory;
        set
        {
            _selectedSubCategory = value;
            OnP();
            // Only the grid changes; the subcategory list stays.
            RefreshDisplayedApps();
        }
    }
    public bool HasSubCategories => SubCategories.Count > 0;

    string _searchQuery = "";
    public string SearchQuery
    {
        get => _searchQuery;
        // Each keystroke rebuilds the grid.
        set { _searchQuery = value; OnP(); OnP(nameof(IsSearchActive)); RefreshDisplayedApps(); }
    }
    public bool IsSearchActive => !string.IsNullOrWhiteSpace(_searchQuery);

    // Apps registered under multiple groups: Category + comma-separated CategoryIds.
    private static bool AppInCategory(ClientApp a, int categoryId)
    {
        // An app belongs to its CategoryId plus each integer in CategoryIds. For example,
        // CategoryId 2 with "5, 7,x" matches 2, 5 and 7, and "x" is skipped.
        if (a.CategoryId == categoryId) return true;
        if (!string.IsNullOrWhiteSpace(a.CategoryIds))
        {
            foreach (var part in a.CategoryIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (int.TryParse(part, out var id) && id == categoryId) return true;
        }
        return false;
    }

    void RefreshAppCategories()
    {
        // Maps each parent id to the ids of its direct children. A ParentId of 0 counts as no
        // parent, the same as null.
        var subIdsByParent = _allCategories
            .Where(c => c.ParentId != null && c.ParentId != 0)
            .GroupBy(c => c.ParentId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(c => c.Id).ToHashSet());

        AppCategories.Clear();
        // Top-level, non-sidebar categories are listed only when an app sits in them or in one of
        // their direct children. For example, category 1 with child 4 shows when an app is only in
        // 4.
        foreach (var cat in _allCategories.Where(c => (c.ParentId == null || c.ParentId == 0) && !c.IsSidebar))
        {
            var appDirect = Apps.Any(a => AppInCategory(a, cat.Id));
            var subApp = subIdsByParent.TryGetValue(cat.Id, out var subIds)
                      && Apps.Any(a => subIds.Any(sid => AppInCategory(a, sid)));
            if (appDirect || subApp)
                AppCategories.Add(cat);
        }
        // The sidebar, the subcategories and the grid all depend on the lists just rebuilt, so
        // they are refreshed after them.
        RefreshSidebarApps();
        RefreshSubCategories();
        RefreshDisplayedApps();
    }

    public bool HasSidebarApps => SidebarApps.Count > 0;

    void RefreshSidebarApps()
    {
        SidebarApps.Clear();
        // Only the first category flagged IsSidebar feeds the sidebar.
        var sidebarCat = _allCategories.FirstOrDefault(c => c.IsSidebar);
        // HasSidebarApps is raised on this path too, since the list was just cleared.
        if (sidebarCat == null) { OnP(nameof(HasSidebarApps)); return; }

        foreach (var app in Apps.Where(a => AppInCategory(a, sidebarCat.Id)))
            SidebarApps.Add(app);
        OnP(nameof(HasSidebarApps));
    }

    void RefreshSubCategories()
    {
        SubCategories.Clear();
        if (_selectedCategory != null)
        {
            // Lists every direct child of the selected category, including any sidebar-flagged
            // child.
            foreach (var cat in _allCategories)
                if (cat.ParentId == _selectedCategory.Id)
                    SubCategories.Add(cat);
        }
        OnP(nameof(HasSubCategories));
    }

    void RefreshDisplayedApps()
    {
        DisplayedApps.Clear();

        // A search overrides category filters. It matches the trimmed query anywhere in the name
        // without case, across all apps, sidebar-only ones included.
        if (IsSearchActive)
        {
            var q = _searchQuery.Trim();
            foreach (var app in Apps.Where(a => a.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
                DisplayedApps.Add(app);
            return;
        }

        var sidebarCat = _allCategories.FirstOrDefault(c => c.IsSidebar);
        foreach (var app in Apps)
        {
            // With no category selected, the grid shows every app except those that live only in
            // the sidebar.
            if (_selectedCategory == null)
            {
                if (sidebarCat == null || !IsSidebarOnlyApp(app, sidebarCat.Id))
                    DisplayedApps.Add(app);
            }
            else if (_selectedSubCategory != null)
            {
                if (AppInCategory(app, _selectedSubCategory.Id))
                    DisplayedApps.Add(app);
            }
            else
            {
                // A top-level category shows its own apps and those of each of its subcategories.
                // The break stops one app from being added twice.
                if (AppInCategory(app, _selectedCategory.Id))
                    DisplayedApps.Add(app);
                else if (HasSubCategories)
                {
                    foreach (var sub in SubCategories)
                    {
                        if (AppInCategory(app, sub.Id))
                        {
                            DisplayedApps.Add(app);
                            break;
                        }
                    }
                }
            }
        }
    }

    bool IsSidebarOnlyApp(ClientApp a, int sidebarCatId)
    {
        // An app counts as sidebar-only when it is in the sidebar category and in no other
        // non-sidebar category. For example, sidebar plus CategoryIds "3" is not sidebar-only.
        if (!AppInCategory(a, sidebarCatId)) return false;
        foreach (var cat in _allCategories)
        {
            if (!cat.IsSidebar && AppInCategory(a, cat.Id))
                return false;
        }
        return true;
    }

    Product? _reqProduct;
    public Product? RequestProduct
    {
        get => _reqProduct;
        // The price line is refreshed only when the product actually changes.
        set { if (Set(ref _reqProduct, value)) OnP(nameof(RequestProductPriceDisplay)); }
    }

    public string RequestProductPriceDisplay =>
        _reqProduct != null ? S("Str.Label.Price") + ": " + MoneyFormatter.Format(_reqProduct.Price, CurrentCurrencyCode) : "";
    int _reqQty = 1;
    public int RequestQty { get => _reqQty; set => Set(ref _reqQty, value); }
    string? _reqStatus;
    public string? RequestStatus { get => _reqStatus; set { Set(ref _reqStatus, value); OnP(nameof(HasReqStatus)); } }
    public bool HasReqStatus => !string.IsNullOrEmpty(_reqStatus);

    string? _popupMsg; public string? PopupMessage { get => _popupMsg; set { _popupMsg = value; OnP(); } }
    bool _showPopup; public bool ShowPopup { get => _showPopup; set { _showPopup = value; OnP(); } }
    bool _hideLogoutButton; public bool HideLogoutButton { get => _hideLogoutButton; set { _hideLogoutButton = value; OnP(); } }

    /// <summary>
    /// Null means no session, -1 means a session started locally without the server, and any other
    /// value is the server's id. EndSessionAndWaitAsync returns at once on null.
    /// </summary>
    int? _activeSessionId;
    /// <summary>
    /// 0 for guests and when no one is logged in. Member-only commands return early when it is not
    /// positive.
    /// </summary>
    int _memberId;
    /// <summary>
    /// For example, computer 3 shows as "PC-03".
    /// </summary>
    public string ComputerName => $"PC-{ComputerNumber:D2}";
    public string ServerAddress => $"{ServerHost}:{ServerPort}";

    // ── Commands ──
    public RelayCommand LoginCommand { get; }
    public RelayCommand LogoutCommand { get; }
    public RelayCommand FirstLoginSubmitCommand { get; }
    public RelayCommand DismissPopupCommand { get; }
    public RelayCommand RetryConnectCommand { get; }
    public RelayCommand LaunchAppCommand { get; }
    public RelayCommand AcceptRulesCommand { get; private set; } = null!;
    public RelayCommand ViewRulesCommand { get; private set; } = null!;
    public RelayCommand CloseRulesViewCommand { get; private set; } = null!;
    public RelayCommand ClearSearchCommand { get; }
    public RelayCommand RequestProductCommand { get; }
    public RelayCommand OpenProductOrderCommand { get; }
    public RelayCommand OpenSecretCommand { get; }
    public RelayCommand CloseSecretCommand { get; }
    public RelayCommand EmpLoginCommand { get; }
    public RelayCommand ExitEmployeePanelCommand { get; }
    public RelayCommand CloseClientCommand { get; }
    public RelayCommand EmpGuestPostpaidCommand { get; }
    public RelayCommand EmpGuestPrepaidCommand { get; }
    public RelayCommand EmpUnlockMemberCommand { get; }
    public RelayCommand EmpAdminLoginCommand { get; }
    public RelayCommand EmpOpenTaskManagerCommand { get; }
    public RelayCommand EmpShutdownCommand { get; }
    public RelayCommand EmpRestartCommand { get; }
    public RelayCommand EmpLogoutWindowsCommand { get; }
    public RelayCommand EmpDeleteConfigRestartCommand { get; }
    public RelayCommand AdminModeCommand { get; }
    public RelayCommand SelectLeaderboardWeeklyCommand { get; }
    public RelayCommand SelectLeaderboardMonthlyCommand { get; }

    // ── Employee panel ──
    string _empPanelStatus = "";
    public string EmpPanelStatus { get => _empPanelStatus; set { _empPanelStatus = value; OnP(); OnP(nameof(HasEmpPanelStatus)); } }
    public bool HasEmpPanelStatus => !string.IsNullOrEmpty(_empPanelStatus);
    string _empActionUsername = "";
    public string EmpActionUsername { get => _empActionUsername; set { _empActionUsername = value; OnP(); } }
    /// <summary>
    /// The default is restored on each staff login.
    /// </summary>
    string _empPrepaidMinutes = "60";
    public string EmpPrepaidMinutes { get => _empPrepaidMinutes; set { _empPrepaidMinutes = value; OnP(); } }
    bool _empCanPower, _empCanTaskMgr, _empCanAdminMode, _empCanResetConfig, _empCanClose, _empCanSession, _empCanSettings;
    public bool EmpCanPower       { get => _empCanPower;       set { _empCanPower = value;       OnP(); } }
    public bool EmpCanTaskMgr     { get => _empCanTaskMgr;     set { _empCanTaskMgr = value;     OnP(); } }
    public bool EmpCanAdminMode   { get => _empCanAdminMode;   set { _empCanAdminMode = value;   OnP(); } }
    public bool EmpCanResetConfig { get => _empCanResetConfig; set { _empCanResetConfig = value; OnP(); } }
    public bool EmpCanClose       { get => _empCanClose;       set { _empCanClose = value;       OnP(); } }
    public bool EmpCanSession     { get => _empCanSession;     set { _empCanSession = value;     OnP(); } }
    public bool EmpCanSettings    { get => _empCanSettings;    set { _empCanSettings = value;    OnP(); } }
    /// <summary>
    /// Composite flags for the panel's groups. Their inputs do not raise them, so
    /// ApplyEmployeePermissions raises them itself.
    /// </summary>
    public bool EmpCanSystem  => EmpCanPower || EmpCanTaskMgr || EmpCanAdminMode || EmpCanResetConfig || EmpCanClose;
    public bool EmpCanClient  => EmpCanResetConfig || EmpCanClose;

    void ApplyEmployeePermissions(string permissions)
    {
        // "*" grants every permission. Otherwise each key is tested separately against the
        // permission string.
        bool a = permissions == "*";
        EmpCanPower       = a || Shared.Models.PermissionKey.Has(permissions, "client:power");
        EmpCanTaskMgr     = a || Shared.Models.PermissionKey.Has(permissions, "client:taskmgr");
        EmpCanAdminMode   = a || Shared.Models.PermissionKey.Has(permissions, "client:adminmode");
        EmpCanResetConfig = a || Shared.Models.PermissionKey.Has(permissions, "client:resetconfig");
        EmpCanClose       = a || Shared.Models.PermissionKey.Has(permissions, "client:close");
        EmpCanSession     = a || Shared.Models.PermissionKey.Has(permissions, "client:session");
        EmpCanSettings    = a || Shared.Models.PermissionKey.Has(permissions, "client:settings");
        OnP(nameof(EmpCanSystem));
        OnP(nameof(EmpCanClient));
    }

    void WireClientEvents()
    {
        // Nearly every handler runs its body through Dispatch, so bound state changes on the UI
        // thread. Dispatch uses Invoke, so the connection's thread waits until the handler
        // finishes.
        _client.LoginResult += OnLoginResult;
        _client.FirstLoginRequired += OnFirstLoginRequired;
        _client.SessionCostUpdated += (cost, outstanding) => Dispatch(() =>
        {
            // Once pushed, the server's cost replaces the local estimate until the session ends.
            _serverPushedCost = cost;
            _outstandingCost = outstanding;
            OnP(nameof(SessionCostDisplay));
            OnP(nameof(OutstandingCostDisplay));
            OnP(nameof(HasOutstandingCost));
            OnP(nameof(MemberBalanceAmountDisplay));
            OnP(nameof(IsMemberBalanceNegative));
        });
        _client.SessionStarted += info => Dispatch(() =>
        {
            DbgLog($"EVENT SessionStarted: id={info.SessionId} member='{info.MemberName}' type={info.SessionType} rem={info.TimeRemainingSeconds} rate={info.RatePerHour}");
            ApplySession(info);
        });
        _client.SessionStopped += () => Dispatch(() =>
        {
            DbgLog($"EVENT SessionStopped: state={State} member='{_memberName}' rem={_timeRemaining} elapsed={_elapsed}");
            OnSessionStopped();
        });
        _client.TimeUpdated += (rem, el) => Dispatch(() => { OnTimeUpdated(rem, el); });
        _client.ComputerLocked += r => Dispatch(() =>
        {
            DbgLog($"EVENT ComputerLocked: reason='{r}' currentState={State}");
            // While the startup splash is still up, a lock closes it at once, since the apps and
            // theme may never arrive.
            LockReason = r;
            if (!_splashDismissed)
            {
                _splashAppsLoaded = _splashThemeLoaded = _splashCachePrimed = true;
                SplashService.SignalComplete();
                HideSplash();
                _splashDismissed = true;
            }
            // With the staff panel open, the lock is recorded as the panel's return state, so
            // closing the panel lands on the lock screen.
            if (State == ClientState.EmployeePanel) _stateBeforePanel = ClientState.Locked;
            else State = ClientState.Locked;
            // A handshake refusal drops the connection and retries: every 30 seconds for
            // "replaced", otherwise every RulesAcceptDelaySeconds (15) seconds.
            if (IsHandshakeRejectReason(r))
            {
                _handshakeRejected = true;
                _client.Disconnect();
                StartRetryTimer(r == "replaced" ? 30 : RulesAcceptDelaySeconds);
            }
            else
            {
                // Any other lock reason clears the rejection flag, so the retry timer is stopped
                // on the next successful connect.
                _handshakeRejected = false;
            }
        });
        _client.ComputerUnlocked += () => Dispatch(() =>
        {
            DbgLog($"EVENT ComputerUnlocked: currentState={State}");
            // An unlock returns to the lock screen. A lock recorded for the staff panel is changed
            // the same way.
            if (State == ClientState.Locked) State = ClientState.LockScreen;
            else if (State == ClientState.EmployeePanel && _stateBeforePanel == ClientState.Locked)
                _stateBeforePanel = ClientState.LockScreen;
        });
        // OnServerDisconnected keeps a running session alive offline.
        _client.Disconnected += () => Dispatch(OnServerDisconnected);
        _client.LicenseExpiryReceived += LicenseCache.Save;
        _client.MessageReceived += msg => Dispatch(() =>
        {
            if (_soundMessageFromAdminEnabled)
                TtsHelper.Speak("message-from-admin");
            // The toast receives the reply setting from the feature flags.
            new MessageToastWindow(msg, ComputerNumber, _memberName, _allowReplyToMessages, null).Show();
        });
        _client.WarningReceived += msg => Dispatch(() =>
        {
            TtsHelper.Speak("warning");
            new WarningOverlayWindow(msg).Show();
        });
        _client.VoiceActiveChanged += active =>
        {
            // The indicator changes on the UI thread. Stopping the voice helper is fired without
            // awaiting it.
            Dispatch(() => VoiceMicIndicatorWindow.SetActive(active));
            if (!active) _ = _voice.StopAsync();
        };
        // The Admin's call: a direct listener whose port goes back to the Admin, or the relay.
        _client.VoiceChatRequested += async relay =>
        {
            // In direct mode, the port the voice helper is listening on is sent back. In relay
            // mode, only frames flow. Any failure is swallowed.
            try
            {
                await _voice.StartAsync(relay);
                if (!relay) await _client.SendVoiceChatPortAsync(_voice.DirectPort);
            }
            catch (Exception) { }
        };
        // Relay audio goes straight to the voice helper without dispatch.
        _client.VoiceFrameReceived += pcm => _voice.PlayRelayFrame(pcm);
        _client.AppCategoryListReceived += cats => Dispatch(() =>
        {
            // The categories are replaced wholesale and the app cache is rewritten with them.
            _allCategories.Clear();
            _allCategories.AddRange(cats);
            RefreshAppCategories();
            SaveAppCache();
        });
        _client.AppListReceived += apps => Dispatch(() =>
        {
            // A fresh list means the connection/handshake is accepted after
            // all (or the device changed) — stop the retry loop and
            // clear the lock, instead of leaving it spinning in the background.
            if (_handshakeRejected)
            {
                DbgLog("AppList after handshake reject → clearing lock, stopping retry");
                _handshakeRejected = false;
                StopRetryTimer();
                if (State == ClientState.Locked) State = ClientState.LockScreen;
                else if (State == ClientState.EmployeePanel && _stateBeforePanel == ClientState.Locked)
                    _stateBeforePanel = ClientState.LockScreen;
            }
            // An app whose executable path is set but missing on disk is dropped. An app with no
            // executable path is kept.
            Apps.Clear();
            foreach (var a in apps.Where(AppExeAvailable)) Apps.Add(a);
            RefreshAppCategories();
            // Runs after the views are built. It swaps image paths on the same app objects for
            // local files, or clears them and requests the images.
            QueueImageDownloads();
            SaveAppCache();
            if (!_splashDismissed)
            {
                _splashAppsLoaded = true;
                SplashService.SetModule(5, SplashModulePhase.Done);
                SplashService.SetProgress(75);
                SplashService.SetStatus("Loading theme...");
                TryDismissStartupSplash();
            }
        });
        _client.NewsListReceived += news => Dispatch(() =>
        {
            NewsItems.Clear();
            foreach (var n in news) NewsItems.Add(n);
        });
        _client.LeaderboardDataReceived += board => Dispatch(() =>
        {
            // The game list is replaced only when the ids differ in content or order. This stops
            // every board reply from resetting the picker.
            if (LeaderboardGames.Count == 0
                || !LeaderboardGames.Select(g => g.Id).SequenceEqual(board.Games.Select(g => g.Id)))
            {
                var selectedId = _selectedLeaderboardGame?.Id;
                LeaderboardGames.Clear();
                foreach (var g in board.Games) LeaderboardGames.Add(g);
                // The previous selection is kept if it is still listed, else the board's own game,
                // else the first game. The field is set directly, so the setter does not fire
                // another request.
                _selectedLeaderboardGame = LeaderboardGames.FirstOrDefault(g => g.Id == selectedId)
                    ?? LeaderboardGames.FirstOrDefault(g => g.Id == board.AppId)
                    ?? LeaderboardGames.FirstOrDefault();
                OnP(nameof(SelectedLeaderboardGame));
            }
            // A reply for another period or game, for example a weekly reply arriving after a
            // switch to monthly, does not replace the entries.
            if (board.Period != LeaderboardPeriod || board.AppId != SelectedLeaderboardAppId) return;
            LeaderboardEntries.Clear();
            foreach (var e in board.Entries) LeaderboardEntries.Add(e);
        });
        _client.FeatureFlagsReceived += flags => Dispatch(() =>
        {
            EnableNews          = flags.EnableNews;
            EnableLeaderboard   = flags.EnableLeaderboard;
            // A zero or negative count keeps the previous total.
            if (flags.TotalComputers > 0) _totalComputers = flags.TotalComputers;
            // A server-assigned device name replaces the default "PC-NN" used in %rennetoruser%.
            if (flags.ComputerNames?.Count > 0) { _computerNames = flags.ComputerNames; if (_computerNames.TryGetValue(ComputerNumber, out var dn2) && !string.IsNullOrWhiteSpace(dn2)) _currentDeviceName = dn2; }
            ShowTransactions    = flags.ShowTransactions;
            ShowMilestones      = flags.ShowMilestones;
            ShowHardwareInfo    = flags.ShowHardwareInfo;
            ShowBookSeat        = flags.ShowBookSeat;
            ShowGiftOfferFeature = flags.ShowGiftOffer;
            ShowGameWish        = flags.ShowGameWish;
            ShowProductOrdering = flags.ShowProductOrdering;
            ShowOnlineMembers   = flags.ShowOnlineMembers;
            ShowHelpRequest     = flags.ShowHelpRequest;
            ShowAccentColorPicker = flags.ShowAccentColorPicker;
            RulesText        = flags.ClientRulesText;
            ShowRulesButton  = flags.ClientShowRulesButton;
            _soundRemaining10mEnabled = flags.EnableSoundRemaining10m;
            _soundMessageFromAdminEnabled = flags.EnableSoundMessageFromAdmin;
            _soundBooking30mEnabled = flags.EnableSoundBooking30m;
            _soundBooking10mEnabled = flags.EnableSoundBooking10m;
            _allowReplyToMessages = flags.AllowReplyToMessages;
            Rennetor.Client.Services.TrayIconFilter.SetHidden(flags.HiddenTrayIcons);
            App.ApplyPowerSettings(flags.AutoScreenOffMinutes);
        });
        _client.ExitAdminModeRequested += () => Dispatch(() =>
        {
            // The server can request the toggle in either direction. Each handler acts only when
            // the mode actually differs.
            if (_isAdminMode) AdminModeCommand.Execute(null);
        });
        _client.EnterAdminModeRequested += () => Dispatch(() =>
        {
            if (!_isAdminMode) AdminModeCommand.Execute(null);
        });
        // Like the profile push, this is not applied in admin mode.
        _client.SecurityEnabledRequested += enabled => Dispatch(() =>
        {
            // Ignored in admin mode, like the profile push.
            if (!App.IsAdminMode) SecurityEnabled = enabled;
        });
        _client.LaunchAppByIdRequested += id => Dispatch(() =>
        {
            var app = Apps.FirstOrDefault(a => a.Id == id);
            if (app != null) LaunchAppCommand.Execute(app);
        });
        _client.ProductListReceived += prods => Dispatch(() =>
        {
            AvailableProducts.Clear();
            // Only products flagged ShowInClient are offered.
            foreach (var p in prods.Where(p => p.ShowInClient)) AvailableProducts.Add(p);
        });
        // The server's message replaces the local "Request sent" status.
        _client.ProductRequestResult += (ok, msg2) => Dispatch(() => RequestStatus = msg2);
        _client.TransferBalanceResult += (ok, newBal, msg3) => Dispatch(() =>
        {
            if (ok)
            {
                ShowTransferDialog = false;
                // On success, the dialog closes and the balance comes from the server's reply.
                MemberBalance = newBal;
            }
            else
            {
                TransferError = msg3;
            }
        });
        _client.MemberBalanceRefreshed += bal => Dispatch(() => TransferAvailableBalance = bal);
        _client.MemberOfferListReceived += offers => Dispatch(() =>
        {
            ActiveOffers.Clear();
            // Keeps only active offers with no source cashback offer id.
            foreach (var o in offers.Where(o => o.Status == MemberOfferStatus.Active && !o.SourceCashbackMemberOfferId.HasValue))
                ActiveOffers.Add(o);
            // A gift dialog opened with no giftable offers closes itself with a toast.
            if (ShowGiftDialog && ActiveOffers.Count == 0)
            {
                ShowGiftDialog = false;
                new MessageToastWindow(
                    Rennetor.Client.Services.Strings2.S("Str.Toast.NoActiveOffer"),
                    Rennetor.Client.Services.Strings2.S("Str.Toast.OfferTitle")).Show();
            }
        });
        _client.BookingWarningReceived += (name, start, mins, inProgress, end) => Dispatch(() =>
        {
            // A booking in progress shows its end time and arms the banner to clear itself then.
            // The sound bucket is reset for the next booking.
            if (inProgress)
            {
                BookingWarningText = $"📅 Booking in progress for '{name}' — ends at {DateFormatter.FormatTime(end)}. Please wrap up your session.";
                _lastBookingSoundBucket = int.MaxValue;
                ArmBookingExpiry(end);
                return;
            }
            BookingWarningText = $"📅 This device is booked for '{name}' at {DateFormatter.FormatTime(start)} (in {mins} min). Please finish soon.";
            // Minutes map to thresholds: 10 or fewer gives 10, 30 or fewer gives 30, anything else
            // int.MaxValue. A sound plays only when the bucket falls below the last one. For
            // example, warnings at 45, 28, 25 and 9 minutes stay silent, speak the 30-minute
            // sound, stay silent, then speak the 10-minute sound.
            int bucket = mins <= 10 ? 10 : mins <= 30 ? 30 : int.MaxValue;
            if (bucket < _lastBookingSoundBucket)
            {
                _lastBookingSoundBucket = bucket;
                if (bucket == 10 && _soundBooking10mEnabled)
                    TtsHelper.Speak("booking-10m");
                else if (bucket == 30 && _soundBooking30mEnabled)
                    TtsHelper.Speak("booking-30m");
            }
        });
        _client.EmpPanelSuccess += msg => Dispatch(() =>
        {
            // The gift dialog shares these staff panel result events. While it is open, success
            // closes it and an error shows in GiftError instead of the panel status.
            if (ShowGiftDialog) { ShowGiftDialog = false; return; }
            EmpPanelStatus = "✔ " + msg; EmpActionUsername = "";
        });
        _client.EmpPanelError += msg => Dispatch(() =>
        {
            if (ShowGiftDialog) { GiftError = msg; return; }
            EmpPanelStatus = "✖ " + msg;
        });
        _client.SecurityProfileReceived += (profile, enabled) => Dispatch(() =>
        {
            // The profile is saved even in admin mode, so it is ready when kiosk mode returns.
            App.SaveSecurityProfile(profile);
            if (App.IsAdminMode) return;
            SecurityEnabled = enabled;
            // The SecurityEnabled setter skips an unchanged value, so when security was already
            // on, the new profile is applied explicitly here.
            if (enabled) App.ApplySecurityRestrictions();
        });
        _client.ClientThemeReceived += theme => Dispatch(() =>
        {
            // Marks the theme part of the startup splash as done once the first theme is applied.
            ApplyTheme(theme);
            if (!_splashDismissed)
            {
                _splashThemeLoaded = true;
                SplashService.SetModule(8, SplashModulePhase.Done);
                SplashService.SetProgress(100);
                SplashService.SetStatus("All systems online");
                TryDismissStartupSplash();
            }
        });
        _client.OnlineMemberListReceived += list =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                ShowDimOverlay = true;
                new Rennetor.Client.Dialogs.OnlineMembersDialog(list).ShowDialog();
                ShowDimOverlay = false;
            });

        _client.MemberPlayingBroadcastReceived += list => Dispatch(() => { });
        _client.MemberTransactionListReceived += list =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                DbgLog($"MemberTransactionListReceived: count={list?.Count}");
                // A failing dialog is logged. The finally removes the overlay in every case.
                try { ShowDimOverlay = true; new Rennetor.Client.Dialogs.TransactionHistoryDialog(list!).ShowDialog(); }
                catch (Exception ex) { DbgLog($"TransactionHistoryDialog EXCEPTION: {ex}"); }
                finally { ShowDimOverlay = false; }
            });
        _client.MilestoneProgressReceived += info =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                DbgLog($"MilestoneProgressReceived: count={info?.Milestones?.Count}");
                try { ShowDimOverlay = true; new Rennetor.Client.Dialogs.MilestoneProgressDialog(info!).ShowDialog(); }
                catch (Exception ex) { DbgLog($"MilestoneProgressDialog EXCEPTION: {ex}"); }
                finally { ShowDimOverlay = false; }
            });
        _client.BookingRequestResultReceived += (approved, note, id) => Dispatch(() =>
            new MessageToastWindow(
                approved ? Rennetor.Client.Services.Strings2.S("Str.Toast.BookingApproved")
                         : Rennetor.Client.Services.Strings2.S("Str.Toast.BookingDeclined") + (note != null ? " Note: " + note : ""),
                Rennetor.Client.Services.Strings2.S("Str.Toast.BookingTitle")).Show());
        // Changing the currency raises every money display.
        _client.CurrencyUpdateReceived += code => Dispatch(() => CurrentCurrencyCode = code);
        _client.CalendarUpdateReceived += cal => Dispatch(() => CalendarHelper.SetCurrent(cal));
        _client.LanguageUpdateReceived += code => Dispatch(() =>
        {
            App.ApplyLanguage(code);
            // These two displays concatenate resource strings, so they are refreshed after a
            // language change.
            OnP(nameof(MemberBalanceDisplay));
            OnP(nameof(RequestProductPriceDisplay));
        });
        _client.BackgroundImageChunkReceived += chunk => Dispatch(() => OnBackgroundImageChunkReceived(chunk));
        _client.BackgroundVideoChunkReceived += chunk => Dispatch(() => OnBackgroundVideoChunkReceived(chunk));
        // Not dispatched. OnAppImageReceived does its file work on the caller's thread and
        // dispatches only the collection updates.
        _client.AppImageReceived += (appId, sidebar, ext, checksum, data) => OnAppImageReceived(appId, sidebar, ext, checksum, data);
        // Staff commands that need the application. The device type's display mode and the global
        // auto-login give way to this PC's own overrides.
        _client.CloseRequested += () => Dispatch(() => CloseClientCommand.Execute(null));
        _client.DisplayModeReceived += (w, h, hz) => Dispatch(() =>
        {
            // This PC's own resolution override wins over the device type's display mode.
            if (!HasResolutionOverride) App.ApplyDisplayMode(w, h, hz);
        });
        _client.AutoLoginReceived += (user, pass) => Dispatch(() =>
        {
            // This PC's local auto-login, when set, wins over the server's.
            if (!HasAutoLoginOverride) App.SetAutoLoginCredentials(user, pass);
        });
        // Only starts an update check. A staged update arrives as UpdateStaged.
        _client.ForceUpdateRequested += () => _ = _client.CheckForUpdateAsync();
        _client.UpdateStaged += () => Dispatch(ApplyUpdateAndRestart);
        _client.LogoutButtonStateReceived += hide => Dispatch(() => HideLogoutButton = hide);
        _client.EmployeeLoginResult += (ok, msg3, perms) => Dispatch(() =>
        {
            // A successful staff login remembers the current state as the panel's return target
            // and resets the panel fields.
            DbgLog($"EVENT EmployeeLoginResult: ok={ok} msg='{msg3}' state={State}");
            if (ok)
            {
                IsSecretOpen = false; SecretError = "";
                EmployeeName = msg3;
                EmpPanelStatus = "";
                EmpActionUsername = "";
                EmpPrepaidMinutes = "60";
                _stateBeforePanel = State;
                // Chained assignment: both the staff user name and password fields are cleared.
                State = ClientState.EmployeePanel; EmpUser = EmpPass = "";
                ApplyEmployeePermissions(perms);
            }
            else
            {
                // A failed staff login keeps the overlay open and shows the server's message.
                SecretError = msg3;
            }
        });
    }

    // ── Config file ──
    void LoadConfig()
    {
        // A missing or unreadable config leaves the defaults and HasSavedConfig false. Going
        // through the properties also derives the device name.
        try
        {
            if (File.Exists(ConfigPath))
            {
                var c = JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(ConfigPath));
                if (c != null)
                {
                    ComputerNumber = c.ComputerNumber;
                    ServerHost = c.ServerHost;
                    ServerPort = c.ServerPort;
                    _autoLoginUsername = c.AutoLoginUsername;
                    _autoLoginPassword  = c.AutoLoginPassword;
                    _resolutionWidth    = c.ResolutionWidth;
                    _resolutionHeight   = c.ResolutionHeight;
                    _refreshRate        = c.RefreshRate;
                    _resOverrideActive  = c.ResolutionOverride;
                    // A null thumbprint is read as an empty string.
                    _pinnedServerThumbprint = c.PinnedServerThumbprint ?? "";
                    HasSavedConfig = true;
                    // Local overrides are applied at load, before any connection. The override
                    // flags make the server's later pushes give way.
                    if (!string.IsNullOrWhiteSpace(c.AutoLoginUsername))
                    {
                        App.AutoLoginOverrideActive = true;
                        App.SetAutoLoginCredentials(c.AutoLoginUsername, c.AutoLoginPassword);
                    }
                    // A resolution override needs the flag and a positive width and height.
                    if (c.ResolutionOverride && c.ResolutionWidth > 0 && c.ResolutionHeight > 0)
                    {
                        App.ResolutionOverrideActive = true;
                        App.ApplyDisplayMode(c.ResolutionWidth, c.ResolutionHeight, c.RefreshRate);
                    }
                }
            }
        }
        catch { }
    }

    public void SaveConfig()
    {
        try
        {
            // Rewrites every field, including the pinned thumbprint. Any failure is swallowed and
            // leaves HasSavedConfig as it was.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new ClientConfig
            {
                ComputerNumber = ComputerNumber,
                ServerHost     = ServerHost,
                ServerPort     = ServerPort,
                AutoLoginUsername     = _autoLoginUsername,
                AutoLoginPassword     = _autoLoginPassword,
                ResolutionOverride    = _resOverrideActive,
                ResolutionWidth       = _resolutionWidth,
                ResolutionHeight      = _resolutionHeight,
                RefreshRate           = _refreshRate,
                PinnedServerThumbprint= _pinnedServerThumbprint,
            }));
            HasSavedConfig = true;
        }
        catch { }
    }

    // ── Config overrides (auto-login / resolution) — local to this machine ──
    string _autoLoginUsername = "";
    string _autoLoginPassword = "";
    int    _resolutionWidth;
    int    _resolutionHeight;
    int    _refreshRate;
    bool   _resOverrideActive;
    int    _computerNumber;
    string _serverHost = "";
    int    _serverPort;
    string _pinnedServerThumbprint = "";

    /// <summary>
    /// A non-blank local username is what makes AutoLoginReceived from the server be ignored.
    /// </summary>
    public bool HasAutoLoginOverride => !string.IsNullOrWhiteSpace(_autoLoginUsername);
    public bool HasResolutionOverride => _resOverrideActive && _resolutionWidth > 0 && _resolutionHeight > 0;
    public int OverrideResolutionWidth  => _resolutionWidth;
    public int OverrideResolutionHeight => _resolutionHeight;
    public int OverrideRefreshRate      => _refreshRate;

    public void SaveAutoLoginOverride(string username, string password)
    {
        // Applied and marked as an override at once, then saved.
        _autoLoginUsername = username;
        _autoLoginPassword = password;
        App.AutoLoginOverrideActive = true;
        App.SetAutoLoginCredentials(username, password);
        SaveConfig();
    }

    public void ClearAutoLoginOverride()
    {
        // Clearing does not restore the server's credentials. They apply on the server's next
        // AutoLoginReceived push.
        _autoLoginUsername = "";
        _autoLoginPassword = "";
        App.AutoLoginOverrideActive = false;
        SaveConfig();
    }

    public void SaveResolutionOverride(int width, int height, int hz)
    {
        // The display mode changes at once and stays locked against the server's
        // DisplayModeReceived.
        _resolutionWidth  = width;
        _resolutionHeight = height;
        _refreshRate      = hz;
        _resOverrideActive = true;
        App.ResolutionOverrideActive = true;
        App.ApplyDisplayMode(width, height, hz);
        SaveConfig();
    }

    public void ClearResolutionOverride()
    {
        // Clearing does not change the current display mode. The next DisplayModeReceived from the
        // server applies.
        _resolutionWidth  = 0;
        _resolutionHeight = 0;
        _refreshRate      = 0;
        _resOverrideActive = false;
        App.ResolutionOverrideActive = false;
        SaveConfig();
    }

    // ── Server discovery ──
    public async Task<(string host, int port)?> DiscoverServerAsync()
        => await _client.DiscoverAsync(2500);

    // ── Connect ──
    public async Task ConnectAsync()
    {
        // Connects to the server. Discovery runs if no host is set. The pending offline reports go
        // out with the handshake, and the report file is deleted only after the server
        // acknowledges it. Recovered play time and admin mode are then sent, and the screen moves
        // to the lock screen. On failure, a 10-second retry timer takes over.
        StopRetryTimer();
        _client.ComputerNumber = ComputerNumber;
        DbgLog($"ConnectAsync START: State={State} IsActive={IsActiveSession}");
        // An empty host or the loopback address counts as unset. A discovered server then replaces
        // both host and port.
        if (ServerHost == "127.0.0.1" || string.IsNullOrEmpty(ServerHost))
        {
            var discoverSw = System.Diagnostics.Stopwatch.StartNew();
            var discovered = await _client.DiscoverAsync(2500);
            DbgLog($"ConnectAsync: UDP discovery took {discoverSw.ElapsedMilliseconds}ms, found={discovered.HasValue}");
            if (discovered.HasValue)
            {
                ServerHost = discovered.Value.host;
                ServerPort = discovered.Value.port;
            }
        }
        // Splash progress is reported only until the startup splash is dismissed.
        if (!_splashDismissed)
        {
            SplashService.SetModule(4, SplashModulePhase.Loading);
            SplashService.SetStatus("Connecting to server...");
        }

        Dispatch(() =>
        {
            // Only a client showing no session, no staff panel and no staff overlay switches to
            // the connecting screen.
            if (!IsActiveSession && State != ClientState.EmployeePanel && !IsSecretOpen) { DbgLog("ConnectAsync→Connecting"); State = ClientState.Connecting; }
        });

        // The report file is read but kept. The ack waiter is armed before connecting, so an ack
        // sent during the handshake is not missed.
        var pendingReports = ReadPendingOfflineReports();
        ArmOfflineReportAck();
        var ok = await _client.ConnectAsync(ServerHost, ServerPort, pendingReports, _pinnedServerThumbprint, thumb =>
        {
            // Any thumbprint the connection reports through this callback is stored and saved, so
            // later connects pass it as the pinned one.
            _pinnedServerThumbprint = thumb; SaveConfig();
        });
        DbgLog($"ConnectAsync RESULT: ok={ok} State={State} IsActive={IsActiveSession}");
        if (ok)
        {
            IsServerOnline = true;
            // Without an ack within 5 seconds the file stays and is resent on the next connect.
            if (pendingReports != null && pendingReports.Count > 0)
            {
                // Wait for the server to ack the offline report(s) before deleting
                // the file. Fire-and-forget would lose the data on a transient drop
                // immediately after the handshake — server would never apply/forward
                // the held sessions, and the manual-sync file would already be gone.
                var synced = await WaitForOfflineReportAckAsync(TimeSpan.FromSeconds(5));
                if (synced) DeletePendingOfflineReports();
            }
            // These run only after a successful connect: the report for a session running locally,
            // play time left by a crash, and the admin-mode flag.
            await SendOfflineReportIfPending();
            RecoverTrackedAppSnapshotIfAny();
            if (_isAdminMode) await _client.SendAdminModeAsync(true);
            if (!_splashDismissed)
            {
                SplashService.SetModule(4, SplashModulePhase.Done);
                SplashService.SetModule(5, SplashModulePhase.Loading);
                SplashService.SetModule(6, SplashModulePhase.Done);
                SplashService.SetProgress(62);
                SplashService.SetStatus("Loading game library...");
            }
            // Cache priming is not awaited, so the state change below does not wait for it.
            _ = PrimeCacheForSplashAsync();
            Dispatch(() =>
            {
                // A Locked state set by a ComputerLocked reply during the handshake is kept.
                if (!IsActiveSession && State != ClientState.EmployeePanel && State != ClientState.Locked && !IsSecretOpen) { DbgLog("ConnectAsync→LockScreen"); State = ClientState.LockScreen; }
            });
        }
        else
        {
            if (!_splashDismissed)
            {
                SplashService.SetModule(4, SplashModulePhase.Error);
                SplashService.SetStatus("Retrying connection...");
            }
            Dispatch(() =>
            {
                if (!IsActiveSession && State != ClientState.EmployeePanel && !IsSecretOpen) { DbgLog("ConnectAsync fail→Connecting"); State = ClientState.Connecting; }
            });
            // A failed connect retries every 10 seconds.
            StartRetryTimer();
        }
    }

    /// <summary>
    /// A System.Threading.Timer, so its callback runs on the thread pool. Each state change in it
    /// goes through Dispatch.
    /// </summary>
    System.Threading.Timer? _retryTimer;

    void StartRetryTimer(int periodSeconds = 10)
    {
        DbgLog($"StartRetryTimer({periodSeconds}s): State={State} IsActive={IsActiveSession}");
        // Replaces any running timer. The first try comes one full period after starting.
        _retryTimer?.Dispose();

        _retryTimer = new System.Threading.Timer(async _ =>
        {
            // Another path may have connected in the meantime. The timer then just stops.
            if (_client.IsConnected) { StopRetryTimer(); return; }
            // Captured before connecting, because a SessionStarted during the handshake can change
            // IsActiveSession.
            bool wasInSession = IsActiveSession;
            DbgLog($"RetryTimer FIRE: State={State} wasInSession={wasInSession} IsServerOnline={IsServerOnline}");
            var pendingReports = ReadPendingOfflineReports();
            ArmOfflineReportAck();
            var success = await _client.ConnectAsync(ServerHost, ServerPort, pendingReports, _pinnedServerThumbprint, thumb =>
            {
                _pinnedServerThumbprint = thumb; SaveConfig();
            });
            DbgLog($"RetryTimer connect result: ok={success} State={State} IsActive={IsActiveSession}");
            if (success)
            {
                IsServerOnline = true;
                if (pendingReports != null && pendingReports.Count > 0)
                {
                    // Same ack rule as ConnectAsync: the file is deleted only after the server
                    // acknowledges it.
                    var synced = await WaitForOfflineReportAckAsync(TimeSpan.FromSeconds(5));
                    if (synced) DeletePendingOfflineReports();
                }
                await SendOfflineReportIfPending();
                RecoverTrackedAppSnapshotIfAny();
                if (_isAdminMode) await _client.SendAdminModeAsync(true);
                if (!_splashDismissed)
                {
                    SplashService.SetModule(4, SplashModulePhase.Done);
                    SplashService.SetModule(5, SplashModulePhase.Loading);
                    SplashService.SetModule(6, SplashModulePhase.Done);
                    SplashService.SetProgress(62);
                    SplashService.SetStatus("Loading game library...");
                }
                _ = PrimeCacheForSplashAsync();
                // Outside a session, a successful retry shows the lock screen. A Locked state, the
                // staff panel and the staff overlay are each kept.
                if (!wasInSession && !IsActiveSession)
                {
                    Dispatch(() =>
                    {
                        DbgLog("RetryTimer→LockScreen");
                        // A handshake rejection during this connect already restarted the timer
                        // from the ComputerLocked handler. Returning here keeps that new timer
                        // running.
                        if (_handshakeRejected) return;
                        StopRetryTimer();
                        if (State != ClientState.EmployeePanel && State != ClientState.Locked && !IsSecretOpen)
                            State = ClientState.LockScreen;
                    });
                }
                else
                {
                    Dispatch(() =>
                    {
                        // Inside a session, the timer stops unless the handshake was rejected.
                        if (!_handshakeRejected) StopRetryTimer();
                    });
                }
                // The reconnect may have pushed new times.
                Dispatch(() => OnP(nameof(TimeDisplay)));
            }
        }, null, TimeSpan.FromSeconds(periodSeconds), TimeSpan.FromSeconds(periodSeconds));
    }

    void StopRetryTimer()
    {
        _retryTimer?.Dispose();
        _retryTimer = null;
    }

    void OnServerDisconnected()
    {
        DbgLog($"OnServerDisconnected: State={State} IsActive={IsActiveSession} IsOnline={IsServerOnline}");
        // A running session survives the drop. Its time is counted locally and the offline clock
        // starts at zero.
        if (IsActiveSession)
        {
            DbgLog($"  → keeping session, setting IsServerOnline=false");
            IsServerOnline = false;
            _offlineStart = DateTime.Now;
            _offlineSeconds = 0;
            StartRetryTimer();
            return;
        }
        DbgLog($"  → NO active session → State=Connecting");
        IsLoggingIn = false;
        // Outside a session, all member fields are cleared so the next login starts clean.
        MemberName = ""; _currentCafeUsername = ""; _timeRemaining = 0; _elapsed = 0; SessionType = "";
        // A handshake-rejection lock, the staff panel and the staff overlay each keep their
        // screen.
        if (State != ClientState.EmployeePanel && !IsSecretOpen && !_handshakeRejected)
            State = ClientState.Connecting;
        StartRetryTimer();
    }

    /// <summary>
    /// A JSON array of finished offline sessions. It is appended by SaveOfflineRecord and
    /// RecoverCrashedOfflineSession, sent on the next connect, and deleted once acknowledged.
    /// </summary>
    static readonly string _offlineRecordPath = Path.Combine(DataDir, "offline_sessions.json");

    public void TickOfflineSecond()
    {
        // The offline banner's clock is taken from wall time, not counted, so late ticks do not
        // drift it.
        _offlineSeconds = (int)(DateTime.Now - _offlineStart).TotalSeconds;
        // Each call counts one second. A prepaid session with time left counts down, a postpaid
        // one counts _elapsed up, and a prepaid session with none left changes neither.
        if (!IsPostpaid && _timeRemaining > 0)
        {
            _timeRemaining = Math.Max(0, _timeRemaining - 1);
            if (_timeRemaining == 0)
            {
                // The time charged is wall time since _sessionStart, at least 1. For example, a
                // 3600-second prepaid session started at 10:00 reports about 3600.
                var actualSecs = Math.Max(1, (int)(DateTime.Now - _sessionStart).TotalSeconds);
                DbgLog($"TickOfflineSecond: LOCAL TIME EXPIRED member='{MemberName}' actualSecs={actualSecs} online={IsServerOnline}");
                // When connected, the report goes straight to the server without awaiting.
                // Otherwise it is written to the offline file for the next connect.
                if (IsServerOnline && _client.IsConnected)
                    _client.SendOfflineReportAsync(-1, actualSecs, true, DateTime.Now.ToString("o"));
                else
                    SaveOfflineRecord(true);
                OnSessionStopped();
                return;
            }
        }
        else if (IsPostpaid)
        {
            _elapsed++;
        }
        OnP(nameof(TimeDisplay));
        OnP(nameof(TimeWarning));
        MaybePlayTimeWarningSound();
        // Cost and balance displays refresh when _elapsed is a multiple of 60. Prepaid ticks leave
        // _elapsed unchanged, so for them this holds whenever it is 0.
        if (_elapsed % 60 == 0)
        {
            OnP(nameof(SessionCostDisplay));
            OnP(nameof(OutstandingCostDisplay));
            OnP(nameof(MemberBalanceAmountDisplay));
            OnP(nameof(IsMemberBalanceNegative));
        }
        OnP(nameof(OfflineStatusText));
        // Sessions started locally write a crash snapshot at most every 15 seconds.
        if (_activeSessionId == -1)
        {
            if ((DateTime.Now - _lastOfflineSnapshotAt).TotalSeconds >= 15)
                SaveOfflineActiveSnapshot();
        }
    }

    void StartOfflineGuestSession(bool postpaid, int minutes)
    {
        DbgLog($"StartOfflineGuestSession: postpaid={postpaid} min={minutes} State={State}");
        // Id -1 marks the session as local. Postpaid gets _timeRemaining -1, and prepaid gets
        // minutes × 60, for example 60 minutes as 3600.
        _activeSessionId       = -1;
        // The guest flag is set before MemberName, so %cafeuser% expands to "Guest".
        _isGuestSession        = true;
        _memberId              = 0;
        MemberName             = "Guest";
        _currentCafeUsername   = "";
        _sessionStart          = DateTime.Now;
        _elapsed               = 0;
        _timeRemaining         = postpaid ? -1 : minutes * 60;
        SessionType            = postpaid ? "Postpaid" : "Prepaid";
        IsServerOnline         = false;
        _offlineStart          = DateTime.Now;
        _offlineSeconds        = 0;
        // Goes straight to ActiveSession. Unlike ApplySession, there is no SyncingIn step or play
        // tracking.
        State                  = ClientState.ActiveSession;
        // The crash snapshot is written at once, so even a crash in the first seconds is
        // recovered.
        SaveOfflineActiveSnapshot();
        DbgLog($"StartOfflineGuestSession DONE: State={State} IsActive={IsActiveSession}");
    }

    // Breadcrumb written while a local offline session runs, so a client crash
    // can still be recovered on next startup instead of silently losing the elapsed time.
    static readonly string _offlineActiveSnapshotPath = Path.Combine(DataDir, "offline_active_session.json");
    /// <summary>
    /// Starts at MinValue, so the first local tick writes a snapshot. It is updated only on a
    /// successful write, so a failed write is retried on the next tick.
    /// </summary>
    DateTime _lastOfflineSnapshotAt;

    void SaveOfflineActiveSnapshot()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_offlineActiveSnapshotPath)!);
            // Only the computer number and start time are stored. That is enough for
            // RecoverCrashedOfflineSession to rebuild a record.
            var snap = new
            {
                ComputerNumber = ComputerNumber,
                SessionStart   = _sessionStart.ToString("o")
            };
            // The snapshot is written to a temp file, then copied over the real one, so a failed
            // write leaves the previous snapshot in place.
            var tmp = _offlineActiveSnapshotPath + ".tmp";
            File.WriteAllText(tmp, JObject.FromObject(snap).ToString(Newtonsoft.Json.Formatting.None));
            File.Copy(tmp, _offlineActiveSnapshotPath, true);
            File.Delete(tmp);
            _lastOfflineSnapshotAt = DateTime.Now;
        }
        catch { }
    }

    void ClearOfflineActiveSnapshot()
    {
        // Deletion is best effort. A leftover file would be recovered as a crashed session on the
        // next start.
        try { if (File.Exists(_offlineActiveSnapshotPath)) File.Delete(_offlineActiveSnapshotPath); }
        catch { }
    }

    // Converts a crashed prior-run session's snapshot into a normal offline report.
    void RecoverCrashedOfflineSession()
    {
        try
        {
            // A snapshot present at startup means the last local session never reached
            // OnSessionStopped.
            if (!File.Exists(_offlineActiveSnapshotPath)) return;
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(File.ReadAllText(_offlineActiveSnapshotPath));
            // Deleted before use, so a bad snapshot is not read again on later starts.
            File.Delete(_offlineActiveSnapshotPath);
            if (json == null) return;

            // A missing field falls back to this PC's number, which LoadConfig has already set.
            var computerNumber = json["ComputerNumber"] != null ? (int)json["ComputerNumber"]! : ComputerNumber;
            // Read as a date, the round-trip "o" format keeps the original local time in every culture.
            var sessionStart   = json["SessionStart"] != null ? (DateTime)json["SessionStart"]! : DateTime.Now;
            // The downtime until this restart is charged too. For example, a session started at
            // 10:00 and recovered at 10:40 reports 2400 seconds, with 1 as the minimum.
            var actualSecs     = Math.Max(1, (int)(DateTime.Now - sessionStart).TotalSeconds);

            Directory.CreateDirectory(Path.GetDirectoryName(_offlineRecordPath)!);
            Newtonsoft.Json.Linq.JArray arr;
            if (!File.Exists(_offlineRecordPath))
                arr = new Newtonsoft.Json.Linq.JArray();
            else
                arr = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JArray>(File.ReadAllText(_offlineRecordPath))
                      ?? new Newtonsoft.Json.Linq.JArray();

            // Recorded with session id -1 and LogoutRequested true, the same shape as a local
            // session that ended normally.
            arr.Add(Newtonsoft.Json.Linq.JObject.FromObject(new
            {
                SessionId       = -1,
                ComputerNumber  = computerNumber,
                StartTime       = sessionStart.ToString("o"),
                EndTime         = DateTime.Now.ToString("o"),
                ActualSeconds   = actualSecs,
                LogoutRequested = true
            }));
            File.WriteAllText(_offlineRecordPath, arr.ToString(Newtonsoft.Json.Formatting.None));
            DbgLog($"RecoverCrashedOfflineSession: recovered {actualSecs}s from a prior-run offline session");
        }
        catch { }
    }

    void SaveOfflineRecord(bool logoutRequested)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_offlineRecordPath)!);
            Newtonsoft.Json.Linq.JArray arr;
            if (!File.Exists(_offlineRecordPath))
                arr = new Newtonsoft.Json.Linq.JArray();
            else
                arr = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JArray>(File.ReadAllText(_offlineRecordPath))
                      ?? new Newtonsoft.Json.Linq.JArray();

            // ActualSeconds counts from _sessionStart, while StartTime is the moment the server
            // was lost. For example, a session started at 9:00, offline from 9:30 and ended at
            // 10:00 records StartTime 9:30 and 3600 seconds.
            var actualSecs = Math.Max(1, (int)(DateTime.Now - _sessionStart).TotalSeconds);
            DbgLog($"SaveOfflineRecord: _offlineSeconds={_offlineSeconds} actualSecs={actualSecs} sessionStart={_sessionStart}");
            arr.Add(Newtonsoft.Json.Linq.JObject.FromObject(new
            {
                SessionId       = _activeSessionId,
                ComputerNumber  = ComputerNumber,
                StartTime       = _offlineStart.ToString("o"),
                EndTime         = DateTime.Now.ToString("o"),
                ActualSeconds   = actualSecs,
                LogoutRequested = logoutRequested
            }));
            File.WriteAllText(_offlineRecordPath, arr.ToString(Newtonsoft.Json.Formatting.None));
        }
        catch { }
    }

    Newtonsoft.Json.Linq.JArray? ReadPendingOfflineReports()
    {
        try
        {
            // Null when there is no file or it cannot be parsed. The connect call then sends no
            // reports.
            if (!File.Exists(_offlineRecordPath)) return null;
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JArray>(File.ReadAllText(_offlineRecordPath));
        }
        catch { return null; }
    }

    void DeletePendingOfflineReports()
    {
        try { if (File.Exists(_offlineRecordPath)) File.Delete(_offlineRecordPath); }
        catch { }
    }

    async Task SendOfflineReportIfPending()
    {
        // Only a local session that is still running is announced. Its counters go to the server,
        // which can take the session over from here.
        if (_activeSessionId == -1 && IsActiveSession)
        {
            // Not awaited. The product list comes back through ProductListReceived.
            _client.RequestProductListAsync();
            await _client.NotifyLocalSessionAsync(
                _sessionType,
                _timeRemaining,
                _elapsed,
                _sessionStart);
        }
    }

    /// <summary>
    /// Replaced on each connect attempt by ArmOfflineReportAck. OnOfflineReportAck completes it.
    /// </summary>
    TaskCompletionSource<bool>? _offlineAckTcs;

    /// <summary>
    /// TrySetResult makes duplicate or late acks harmless.
    /// </summary>
    void OnOfflineReportAck() => _offlineAckTcs?.TrySetResult(true);

    // Armed before the connect call, so an ack that arrives during the handshake is still seen.
    void ArmOfflineReportAck()
    {
        // Continuations run asynchronously so the ack handler does not resume the waiter inline
        // on the client's receive thread.
        _offlineAckTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Removing before adding keeps exactly one subscription when connects repeat.
        _client.OfflineReportAckReceived -= OnOfflineReportAck;
        _client.OfflineReportAckReceived += OnOfflineReportAck;
    }

    async Task<bool> WaitForOfflineReportAckAsync(TimeSpan timeout)
    {
        // True only if the ack arrives within the timeout. The handler is detached either way, so
        // a late ack is ignored and the file is resent on the next connect.
        var tcs = _offlineAckTcs;
        if (tcs == null) return false;
        try
        {
            var winner = await Task.WhenAny(tcs.Task, Task.Delay(timeout));
            return winner == tcs.Task;
        }
        finally
        {
            _client.OfflineReportAckReceived -= OnOfflineReportAck;
        }
    }

    void OnLoginResult(bool success, string? error, Rennetor.Client.Services.SessionInfo? info)
    {
        Dispatch(() =>
        {
            // Failure returns to the lock screen with the server's error, which clears itself
            // after 10 seconds. Success hands the session to ApplySession.
            IsLoggingIn = false;
            // Chained assignment: username, password and error message are all cleared.
            if (success && info != null) { ApplySession(info); Username = Password = ErrorMessage = ""; }
            else { ErrorMessage = error; State = ClientState.LockScreen; }
        });
    }

    void OnFirstLoginRequired(FirstLoginInfo info)
    {
        Dispatch(() =>
        {
            // The first-login form is reset and filled from the server's prompt, then shown.
            IsLoggingIn = false;
            _firstMemberId = info.MemberId;
            _isPasswordReset = info.NeedsPasswordReset;
            FlUsername = info.Username;
            NeedsProfileUpdate = info.NeedsProfileUpdate;
            FlFullName = FlPhone = FlBirthDate = FlPwd = FlPwdConfirm = FlError = "";
            FlBirthDateTime = null;
            OnP(nameof(ShowProfileFields));
            State = ClientState.FirstLogin;
        });
    }

    int _mouseSpeed;
    public int MouseSpeed
    {
        get => _mouseSpeed;
        set
        {
            // Clamped to 1–20. For example, 25 becomes 20 and 0 becomes 1.
            _mouseSpeed = Math.Max(1, Math.Min(20, value));
            OnP(); OnP(nameof(MouseSpeedPercent));
            // Applied to the system at once. Member sessions also send it to the server, which
            // sends it back in the next session's info.
            Services.ClientService.SetMouseSpeed(_mouseSpeed);
            if (IsActiveSession && !string.IsNullOrEmpty(MemberName) && !_isGuestSession)
                _client.SendMouseSpeedAsync(_mouseSpeed);
        }
    }
    /// <summary>
    /// Percent of the 20 maximum. For example, 10 shows "50%" and 1 shows "5%".
    /// </summary>
    public string MouseSpeedPercent => $"{(int)Math.Round(_mouseSpeed / 20.0 * 100)}%";

    void ApplySession(SessionInfo info)
    {
        DbgLog($"ApplySession: id={info.SessionId} member='{info.MemberName}' type={info.SessionType} rem={info.TimeRemainingSeconds} rate={info.RatePerHour}");
        // Only logged. The value is used as received.
        if (info.TimeRemainingSeconds < 0)
            DbgLog($"  *** WARNING: negative TimeRemainingSeconds={info.TimeRemainingSeconds} (int32 overflow from server balance calculation?)");

        // The same session id for a session that is already live: only reconcile
        // time and rate instead of re-running the full login restore.
        if (IsActiveSession && _activeSessionId == info.SessionId)
        {
            DbgLog($"  → resume of active session #{info.SessionId}: skipping personal-files restore + SyncingIn");
            // A resume only marks the server online and takes its remaining time, and its rate
            // when that is positive.
            IsServerOnline = true;
            _offlineSeconds = 0;
            _timeRemaining = info.TimeRemainingSeconds;
            if (info.RatePerHour > 0) RatePerHour = info.RatePerHour;
            // Seeded from the new time, so a resume inside the last 10 minutes does not count as
            // crossing into the warning.
            _prevTimeWarning = TimeWarning;
            OnP(nameof(TimeDisplay));
            OnP(nameof(TimeWarning));
            return;
        }

        // A new session: the previous cost and outstanding amount are cleared before any display
        // reads them.
        _serverPushedCost = null;
        _outstandingCost  = 0m;
        _activeSessionId  = info.SessionId;
        _memberId         = info.MemberId;
        // Set before MemberName, whose setter picks "Guest" or the name for %cafeuser%.
        _isGuestSession   = info.IsGuest;
        MemberName        = info.MemberName;
        _currentCafeUsername = _isGuestSession ? "" : info.MemberUsername;
        // Published on App for code outside this class. Guests get an empty username.
        App.CurrentMemberId       = _memberId;
        App.CurrentMemberUsername = _currentCafeUsername;
        _timeRemaining    = info.TimeRemainingSeconds;
        // Seeded before SessionType changes. A prepaid login that already starts under 10 minutes
        // therefore does not play the warning sound.
        _prevTimeWarning  = TimeWarning;
        _elapsed          = 0;
        // Local counting starts from here. _elapsed resets, since postpaid time is kept either by
        // server pushes or by local ticks.
        _sessionStart     = DateTime.Now;
        IsServerOnline    = true;
        _offlineSeconds   = 0;
        SessionType       = info.SessionType;
        RatePerHour       = info.RatePerHour;
        MemberBalance     = info.MemberBalance;
        AllowBalanceTransfer = info.AllowBalanceTransfer;
        LeaderboardOptOut = info.LeaderboardOptOut;
        if (info.ShowRulesGate)
            ShowForcedRulesGate();
        // A member accent from the server is applied over the theme. Otherwise MemberAccentColor
        // is emptied.
        if (!string.IsNullOrEmpty(info.AccentColor))
            ApplyMemberAccentColor(info.AccentColor);
        else
            MemberAccentColor = "";
        IsSecretOpen = false;
        PersonalFilesSyncTitle = "Restoring your files…";
        PersonalFilesSyncStatus = "";
        // The session shows only once the personal-files restore finishes and calls
        // FinishApplySession on the UI thread.
        State = ClientState.SyncingIn;
        _personalFiles.RunLoginSyncAsync(info.IsGuest, () => Dispatch(() => FinishApplySession(info)));
    }

    void FinishApplySession(SessionInfo info)
    {
        // The syncing screen ends here. Time and cost displays are refreshed for the new session.
        State = ClientState.ActiveSession;
        OnP(nameof(TimeDisplay));
        OnP(nameof(SessionCostDisplay));
        OnP(nameof(OutstandingCostDisplay));
        OnP(nameof(TimeWarning));
        // The product list is requested only when none has arrived yet.
        if (AvailableProducts.Count == 0) _client.RequestProductListAsync();
        // Guests and non-positive values get 10. Others are clamped to 1–20, for example 35
        // becomes 20.
        _mouseSpeed = _isGuestSession || info.MouseSpeed <= 0 ? 10 : Math.Max(1, Math.Min(20, info.MouseSpeed));
        OnP(nameof(MouseSpeed));
        OnP(nameof(MouseSpeedPercent));
        Services.ClientService.SetMouseSpeed(_mouseSpeed);
        Services.ClientService.SetSystemVolume(100);
        // Play tracking starts only once the session is fully shown.
        StartActiveWindowTracking();
    }

    /// <summary>
    /// Only asks the server to end the session. The local teardown follows the SessionStopped
    /// event.
    /// </summary>
    public Task LogoutIfActiveAsync()
        => IsActiveSession ? _client.LogoutAsync() : Task.CompletedTask;

    async Task EndCurrentSessionAsync()
    {
        // Local sessions, and server sessions while offline, are ended here without the server's
        // help.
        bool isOfflineSession = _activeSessionId == -1;
        if (!IsServerOnline || isOfflineSession)
        {
            bool serverWasOnline = _client.IsConnected;
            // A local session with a live connection is reported right away. Every other offline
            // case is written to the offline file for the next connect.
            if (isOfflineSession && serverWasOnline)
            {
                var actualSecs = Math.Max(1, (int)(DateTime.Now - _sessionStart).TotalSeconds);
                DbgLog($"Logout local session: secs={actualSecs} sessionStart={_sessionStart}");
                await _client.SendOfflineReportAsync(-1, actualSecs, true, DateTime.Now.ToString("o"));
            }
            else
            {
                SaveOfflineRecord(true);
            }
            // The session is torn down locally. Without a connection, the screen falls back to
            // Connecting and retries.
            OnSessionStopped();
            if (!serverWasOnline)
            {
                State = ClientState.Connecting;
                StartRetryTimer();
            }
        }
        else
        {
            // An online server session only asks the server. Its SessionStopped event runs
            // OnSessionStopped.
            await _client.LogoutAsync();
        }
    }

    /// <summary>
    /// Set only while EndSessionAndWaitAsync is waiting. OnSessionStopped's sync callback completes
    /// it.
    /// </summary>
    TaskCompletionSource<bool>? _logoutSyncTcs;

    // Like EndCurrentSessionAsync, but awaitable: returns once the logout sync
    // has finished (OnSessionStopped) or the timeout has passed.
    async Task EndSessionAndWaitAsync(int timeoutMs = 15000)
    {
        // Returns at once when there is no session. Otherwise it waits up to 15 seconds by default
        // for the logout sync to finish.
        if (_activeSessionId == null) return;
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _logoutSyncTcs = tcs;
        try
        {
            await EndCurrentSessionAsync();
            await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
        }
        finally { _logoutSyncTcs = null; }
    }

    void OnSessionStopped()
    {
        DbgLog($"OnSessionStopped: member='{MemberName}' rem={_timeRemaining} elapsed={_elapsed} online={IsServerOnline} sessionId={_activeSessionId}");
        // A normal session end shouldn't look like a crash on next startup.
        ClearOfflineActiveSnapshot();
        StopActiveWindowTracking();
        CloseAllClientDialogs();
        // A member's mouse speed is sent to the server before it resets to 10.
        if (!string.IsNullOrEmpty(MemberName) && !_isGuestSession)
            _client.SendMouseSpeedAsync(_mouseSpeed);
        _mouseSpeed = 10; OnP(nameof(MouseSpeed)); OnP(nameof(MouseSpeedPercent));
        Services.ClientService.SetMouseSpeed(10);
        // Captured before the guest flag is cleared, because the logout sync needs it.
        var wasGuest      = _isGuestSession;
        _serverPushedCost = null;
        _outstandingCost  = 0m;
        _isGuestSession   = false;
        _activeSessionId  = null;
        MemberName        = ""; _currentCafeUsername = ""; _timeRemaining = 0; _elapsed = 0; SessionType = "";
        App.CurrentMemberId       = 0;
        App.CurrentMemberUsername = "";
        MemberBalance     = 0; AllowBalanceTransfer = false; ShowTransferDialog = false;
        ShowNewsPopup = false;
        ShowLeaderboardPopup = false;
        // Drop the per-member accent right away so the locked screen doesn't keep the previous user's colors.
        MemberAccentColor = ""; MemberAccentColor2 = "";
        // The member accent is replaced by the accents of the last server theme.
        var revert = CloneTheme(CurrentTheme); revert.AccentColor = _serverTheme.AccentColor; revert.AccentColor2 = _serverTheme.AccentColor2;
        CurrentTheme = revert;
        // The registered app process names go to App.RunLogoutCleanup.
        App.RunLogoutCleanup(RegisteredAppProcessNames());
        PersonalFilesSyncTitle = "Saving your files…";
        PersonalFilesSyncStatus = "";
        // The lock screen follows only after the personal-files save finishes. Then SessionEnded
        // fires and any waiting EndSessionAndWaitAsync is released.
        State = ClientState.SyncingOut;
        _personalFiles.RunLogoutSyncAsync(wasGuest, () => Dispatch(() =>
        {
            State = ClientState.LockScreen;
            SessionEnded?.Invoke();
            _logoutSyncTcs?.TrySetResult(true);
        }));
    }

    static void CloseAllClientDialogs()
    {
        // The open windows are copied to a list first, since closing them changes
        // Application.Windows. The main window, the taskbar and the two toast types stay open.
        foreach (var w in System.Windows.Application.Current.Windows.OfType<System.Windows.Window>()
            .Where(w => w is not MainWindow and not Rennetor.Client.Controls.TaskbarWindow and not MessageToastWindow and not AdminModeToastWindow).ToList())
        {
            try { w.Close(); } catch { }
        }
    }

    void OnTimeUpdated(int remaining, int elapsed)
    {
        // Server pushes overwrite both local counters, so a local tick drift is corrected at each
        // push.
        _timeRemaining = remaining; _elapsed = elapsed;
        OnP(nameof(TimeDisplay)); OnP(nameof(TimeWarning));
        MaybePlayTimeWarningSound();
    }

    void MaybePlayTimeWarningSound()
    {
        bool warn = TimeWarning;
        // The warning sound plays only when the warning turns on, and only if the server enabled
        // it. For example, moving from 601 to 600 seconds plays it once.
        if (warn && !_prevTimeWarning && _soundRemaining10mEnabled)
            TtsHelper.Speak("remaining-10m");
        _prevTimeWarning = warn;
    }

    // ── App launch ──
    List<ClientApp> FindRunningGames() => FindRunningMatching(
        Apps.Where(a => a.Type == AppType.Game));

    // Match by process name against every running process.
    List<ClientApp> FindRunningApps() => FindRunningMatching(Apps);

    private static List<ClientApp> FindRunningMatching(IEnumerable<ClientApp> candidates)
    {
        // Running processes are read once into a case-insensitive set. For example, a process
        // named "Game" matches an app resolved to "game".
        var list = candidates.ToList();
        // No candidates means no process scan.
        if (list.Count == 0) return new List<ClientApp>();

        var runningNames = new HashSet<string>(
            Process.GetProcesses().Select(p => p.ProcessName),
            StringComparer.OrdinalIgnoreCase);

        return list.Where(a =>
        {
            var pn = ResolveProcessName(a);
            return !string.IsNullOrWhiteSpace(pn) && runningNames.Contains(pn);
        }).ToList();
    }

    static void KillGameProcesses(ClientApp game)
    {
        var pn = ResolveProcessName(game);
        // An app with no process name or executable is skipped.
        if (string.IsNullOrWhiteSpace(pn)) return;
        foreach (var proc in Process.GetProcessesByName(pn))
        {
            // Processes that already exited or cannot be killed are ignored.
            try { proc.Kill(); proc.Dispose(); } catch { }
        }
    }

    // ── Active-window time tracking (10-second watcher) ──
    readonly object _trackLock = new();
    /// <summary>
    /// The tracking fields below are guarded by _trackLock. The timer ticks on the thread pool,
    /// while game launches touch the same fields on the UI thread.
    /// </summary>
    System.Timers.Timer? _trackTimer;
    ClientApp? _trackedApp;
    int _trackedPid = -1;
    DateTime _trackStart;
    bool _trackSnapshotRecovered;
    static readonly string _trackSnapshotPath = Path.Combine(DataDir, "app_track_snapshot.json");

    void StartActiveWindowTracking()
    {
        // Checks every 10 seconds and reports, so play time can be off by up to one tick.
        _trackTimer = new System.Timers.Timer(10_000) { AutoReset = true };
        _trackTimer.Elapsed += OnTrackTick;
        _trackTimer.Start();
    }

    void StopActiveWindowTracking()
    {
        _trackTimer?.Stop();
        _trackTimer?.Dispose();
        _trackTimer = null;
        // Stopping also reports the game being played.
        FlushTracked();
    }

    void OnTrackTick(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // Play time is tracked only for named members. The running-app report further down also
        // covers guests.
        if (!IsActiveSession) return;

        if (_memberId > 0 && !_isGuestSession)
        {
            lock (_trackLock)
            {
                var fg = GetForegroundGame(out int fgPid);
                if (fg != null)
                {
                    // A new foreground game closes the previous record, starts a new one, writes a
                    // crash snapshot and reports the launch.
                    if (_trackedApp?.Id != fg.Id)
                    {
                        FlushTrackedNoLock();
                        _trackedApp = fg; _trackedPid = fgPid; _trackStart = DateTime.Now;
                        SaveTrackSnapshot();
                        _client.ReportAppLaunchAsync(_memberId, _currentCafeUsername, fg.Id, fg.Name);
                    }
                    else if ((DateTime.Now - _trackStart).TotalMinutes >= 5)
                    {
                        FlushTrackedNoLock();
                        _trackedApp = fg; _trackedPid = fgPid; _trackStart = DateTime.Now;
                        SaveTrackSnapshot();
                        _client.ReportAppLaunchAsync(_memberId, _currentCafeUsername, fg.Id, fg.Name);
                    }
                }
                else if (_trackedApp != null && !IsProcessAlive(_trackedPid))
                {
                    FlushTrackedNoLock();
                }
            }
        }

        // The names of all registered apps now running go to the server on every tick.
        var runningNames = FindRunningApps().Select(a => a.Name).ToList();
        _client.ReportRunningAppsAsync(runningNames);
    }

    void FlushTracked()
    {
        lock (_trackLock) FlushTrackedNoLock();
    }

    void FlushTrackedNoLock()
    {
        if (_trackedApp == null) return;
        // Reports the whole seconds since the record started. Zero-second records are not sent.
        var secs = (int)(DateTime.Now - _trackStart).TotalSeconds;
        if (secs > 0)
            _client.ReportAppExitAsync(_memberId, _trackedApp.Id, secs);
        _trackedApp = null;
        _trackedPid = -1;
        // The crash snapshot is removed along with the record.
        ClearTrackSnapshot();
    }

    void SaveTrackSnapshot()
    {
        try
        {
            // The snapshot holds what is needed to report this record's play time if the client
            // dies before the flush.
            if (_trackedApp == null) return;
            Directory.CreateDirectory(DataDir);
            var snap = new
            {
                MemberId      = _memberId,
                MemberName    = _memberName,
                AppId         = _trackedApp.Id,
                AppName       = _trackedApp.Name,
                TrackStart    = _trackStart.ToString("o")
            };
            File.WriteAllText(_trackSnapshotPath,
                JObject.FromObject(snap).ToString(Newtonsoft.Json.Formatting.None));
        }
        catch { }
    }

    void ClearTrackSnapshot()
    {
        try { if (File.Exists(_trackSnapshotPath)) File.Delete(_trackSnapshotPath); }
        catch { }
    }

    void RecoverTrackedAppSnapshotIfAny()
    {
        // Runs once per process, on the first successful connect.
        if (_trackSnapshotRecovered) return;
        _trackSnapshotRecovered = true;
        try
        {
            if (!File.Exists(_trackSnapshotPath)) return;
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(File.ReadAllText(_trackSnapshotPath));
            // Deleted before reporting, so the same play time is not sent twice.
            File.Delete(_trackSnapshotPath);
            if (json == null) return;
            var mid = json["MemberId"] != null ? (int)json["MemberId"]! : 0;
            var aid = json["AppId"] != null ? (int)json["AppId"]! : 0;
            var trackStart = json["TrackStart"] != null ? (DateTime)json["TrackStart"]! : DateTime.Now;
            // Time up to now is charged, including any time the client was down.
            var secs = (int)(DateTime.Now - trackStart).TotalSeconds;
            if (mid > 0 && aid > 0 && secs > 0)
                _client.ReportAppExitAsync(mid, aid, secs);
        }
        catch { }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    static bool IsProcessAlive(int pid)
    {
        // A zero or negative id is not a process. GetProcessById throws for a missing process,
        // which also counts as dead.
        if (pid <= 0) return false;
        try { return !Process.GetProcessById(pid).HasExited; }
        catch { return false; }
    }

    static string ResolveProcessName(ClientApp app)
    {
        // The explicit ProcessName wins. Otherwise the executable's file name without its
        // extension is used, for example "C:\G\game.exe" gives "game", and "" when neither is set.
        if (!string.IsNullOrWhiteSpace(app.ProcessName)) return app.ProcessName;
        if (!string.IsNullOrWhiteSpace(app.ExePath)) return System.IO.Path.GetFileNameWithoutExtension(app.ExePath);
        return string.Empty;
    }

    List<string> RegisteredAppProcessNames() => Apps
        .Select(ResolveProcessName)
        .Where(n => !string.IsNullOrWhiteSpace(n))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    ClientApp? GetForegroundGame(out int pid)
    {
        // pid is filled even when no game matches. It stays -1 only when there is no foreground
        // window.
        pid = -1;
        var hWnd = GetForegroundWindow();
        if (hWnd == IntPtr.Zero) return null;
        // The window's process id is read through GetWindowThreadProcessId.
        GetWindowThreadProcessId(hWnd, out uint fgPid);
        pid = (int)fgPid;
        try
        {
            var fgProc = Process.GetProcessById(pid);
            var procName = fgProc.ProcessName;
            // Only apps of type Game are matched, by resolved process name without case.
            return Apps.FirstOrDefault(a =>
                a.Type == AppType.Game &&
                string.Equals(ResolveProcessName(a), procName, StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }

    /// <summary>
    /// Replacement ignores case. %rennetoruser% falls back to "Guest-" plus the device name, for
    /// example "Guest-PC-03", or "Guest-PC" when there is no name.
    /// </summary>
    internal static string ExpandClientVars(string? s)
    {
        // Null or empty input returns "". %cafeuser% is the member's display name or "Guest",
        // while the username token uses the login username.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        return s
            .Replace("%appdata%",     Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringComparison.OrdinalIgnoreCase)
            .Replace("%currentuser%", Environment.UserName,                                                  StringComparison.OrdinalIgnoreCase)
            .Replace("%cafeuser%",    _currentCafeUser,                                                      StringComparison.OrdinalIgnoreCase)
            .Replace("%rennetoruser%", !string.IsNullOrEmpty(_currentCafeUsername) ? _currentCafeUsername : "Guest-" + (string.IsNullOrWhiteSpace(_currentDeviceName) ? "PC" : _currentDeviceName), StringComparison.OrdinalIgnoreCase);
    }

    static IEnumerable<string> ExeCandidates(ClientApp a)
    {
        // The main path comes first, then each AltExePaths entry split on commas or line breaks,
        // trimmed and expanded. For example, "C:\a.exe, D:\b.exe" adds two candidates.
        if (!string.IsNullOrWhiteSpace(a.ExePath))
            yield return ExpandClientVars(a.ExePath);
        foreach (var alt in (a.AltExePaths ?? "").Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = alt.Trim();
            if (t.Length > 0) yield return ExpandClientVars(t);
        }
    }

    // First candidate path that exists on disk; null when none do.
    internal static string? ResolveExePath(ClientApp a) => ExeCandidates(a).FirstOrDefault(File.Exists);

    // Local-only check that skips network candidates.
    internal static bool VerifyAppInstalled(ClientApp a) => ExeCandidates(a)
        .Any(p => !p.StartsWith(@"\\", StringComparison.Ordinal) && File.Exists(p));

    /// <summary>
    /// An app with no executable path, for example one launched only by LaunchUri, counts as
    /// available.
    /// </summary>
    internal static bool AppExeAvailable(ClientApp a) =>
        string.IsNullOrWhiteSpace(a.ExePath) || ResolveExePath(a) != null;

    internal static bool IsSecurityBlocked(string exePath)
    {
        // Compared by file name only, without case.
        var fileName = System.IO.Path.GetFileName(exePath).ToLowerInvariant();
        var profile = App.CurrentSecurityProfile;
        // A built-in entry blocks only when enabled. Names match with or without ".exe", for
        // example "foo" blocks "C:\X\Foo.EXE".
        foreach (var kvp in profile.BuiltInKills)
        {
            if (!kvp.Value) continue;
            var name = kvp.Key.ToLowerInvariant();
            if (fileName == name || fileName == name + ".exe") return true;
        }
        foreach (var ck in profile.CustomKills)
        {
            if (string.IsNullOrWhiteSpace(ck)) continue;
            var name = ck.ToLowerInvariant();
            if (fileName == name || fileName == name + ".exe") return true;
        }
        // Task manager is blocked no matter what the profile says.
        if (fileName == "taskmgr" || fileName == "taskmgr.exe") return true;
        return false;
    }

    void SaveAppCache()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppCachePath)!);
            // Stores the apps with their local image paths, together with every category, so the
            // next start can build the screen before the server answers.
            var data = new AppCacheData(Apps.ToList(), _allCategories.ToList());
            File.WriteAllText(AppCachePath, Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.None));
        }
        catch { }
    }

    void LoadAppCache()
    {
        try
        {
            // Runs at startup. Apps whose executable has gone missing are dropped, and image paths
            // are rechecked.
            if (!File.Exists(AppCachePath)) return;
            var data = Newtonsoft.Json.JsonConvert.DeserializeObject<AppCacheData>(File.ReadAllText(AppCachePath));
            if (data == null) return;
            _allCategories.Clear();
            _allCategories.AddRange(data.Categories);
            Apps.Clear();
            foreach (var a in data.Apps.Where(AppExeAvailable)) Apps.Add(a);
            ResolveLocalImagePaths();
            RefreshAppCategories();
        }
        catch { }
    }

    void SaveThemeCache()
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            // Writes the server's theme with its own file names, not the local clone.
            File.WriteAllText(ThemeCachePath, Newtonsoft.Json.JsonConvert.SerializeObject(_serverTheme, Newtonsoft.Json.Formatting.None));
        }
        catch { }
    }

    void LoadThemeCache()
    {
        try
        {
            if (!File.Exists(ThemeCachePath)) return;
            var t = Newtonsoft.Json.JsonConvert.DeserializeObject<ClientThemeConfig>(File.ReadAllText(ThemeCachePath));
            if (t == null) return;
            // Goes through ApplyTheme, so cached background files are reused or downloaded again
            // after their checksum check.
            ApplyTheme(t);
        }
        catch { }
    }

    void ResolveLocalImagePaths()
    {
        var dir = AppImageCacheDir;
        foreach (var app in Apps)
        {
            // A stored path that no longer exists is remapped to the id-based cache name or
            // cleared. Checksums are checked later, when QueueImageDownloads runs on the server's
            // list.
            if (!string.IsNullOrWhiteSpace(app.ImagePath) && !File.Exists(app.ImagePath))
            {
                var localFile = Path.Combine(dir, $"{app.Id}{Path.GetExtension(app.ImagePath)}");
                app.ImagePath = File.Exists(localFile) ? localFile : "";
            }
            if (!string.IsNullOrWhiteSpace(app.SidebarImagePath) && !File.Exists(app.SidebarImagePath))
            {
                var localFile = Path.Combine(dir, $"{app.Id}_sidebar{Path.GetExtension(app.SidebarImagePath)}");
                app.SidebarImagePath = File.Exists(localFile) ? localFile : "";
            }
        }
    }

    /// <summary>
    /// A missing resource key returns the key itself, for example "Str.Label.Price".
    /// </summary>
    static string S(string key) => System.Windows.Application.Current?.Resources[key] as string ?? key;

    /// <summary>
    /// Runs synchronously on the UI thread, and inline when already there. Nothing runs when there
    /// is no Application.
    /// </summary>
    void Dispatch(Action a) => System.Windows.Application.Current?.Dispatcher.Invoke(a);

    // ── INotifyPropertyChanged ──
    public event PropertyChangedEventHandler? PropertyChanged;
    void OnP([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    /// <summary>
    /// Returns whether the value changed, so callers can raise dependent properties only on real
    /// changes.
    /// </summary>
    bool Set<T>(ref T f, T v, [System.Runtime.CompilerServices.CallerMemberName] string? n = null)
    {
        if (EqualityComparer<T>.Default.Equals(f, v)) return false;
        f = v; OnP(n); return true;
    }
    /// <summary>
    /// Raised on the UI thread after the logout sync has finished and the lock screen is shown.
    /// </summary>
    public event Action? SessionEnded;

    // ── Command handlers ──
    async void ExecuteLogin(object? parameter)
    {
        // A blank username is ignored. The username is trimmed, the password sent as typed, and
        // the reply comes through LoginResult or FirstLoginRequired.
        if (string.IsNullOrWhiteSpace(Username)) return;
        IsLoggingIn = true;
        ErrorMessage = "";
        await _client.LoginAsync(Username.Trim(), Password);
    }

    bool CanExecuteLogin(object? parameter) => !IsLoggingIn;

    async void ExecuteLogout(object? parameter)
    {
        // Ends the session only after the user confirms.
        if (DarkMessageBox.Show("End your session and logout?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
            await EndCurrentSessionAsync();
    }

    async void ExecuteFirstLoginSubmit(object? parameter)
    {
        // Checks run in order and stop at the first failure. Profile fields are required only when
        // this is not a password reset.
        if (string.IsNullOrWhiteSpace(FlPwd)) { FlError = "Password is required."; return; }
        if (FlPwd != FlPwdConfirm) { FlError = "Passwords do not match."; return; }
        if (!_isPasswordReset && string.IsNullOrWhiteSpace(FlFullName)) { FlError = "Full name is required."; return; }
        if (!_isPasswordReset && string.IsNullOrWhiteSpace(FlPhone)) { FlError = "Phone number is required."; return; }
        if (!_isPasswordReset && !FlBirthDateTime.HasValue) { FlError = "Birth date is required."; return; }
        FlError = "";
        // A password reset sends an empty name and phone and a null birth date.
        var fullName = _isPasswordReset ? "" : FlFullName;
        var phone = _isPasswordReset ? "" : FlPhone;
        string? birthDate = _isPasswordReset ? null : FlBirthDate;
        await _client.SubmitFirstLoginAsync(_firstMemberId, fullName, phone, FlPwd, _isPasswordReset, birthDate);
    }

    void ExecuteClearSearch(object? parameter) => SearchQuery = "";

    void ExecuteDismissPopup(object? parameter) => ShowPopup = false;

    async void ExecuteRetryConnect(object? parameter) => await ConnectAsync();

    void ExecuteOpenSecret(object? parameter)
    {
        // Opening the staff login overlay also clears any earlier credentials and error.
        IsSecretOpen = true;
        EmpUser = EmpPass = SecretError = "";
    }

    void ExecuteCloseSecret(object? parameter) => IsSecretOpen = false;

    async void ExecuteEmpLogin(object? parameter)
    {
        // Both staff fields are required. The reply comes through EmployeeLoginResult.
        if (string.IsNullOrWhiteSpace(EmpUser) || string.IsNullOrWhiteSpace(EmpPass)) return;
        await _client.EmployeeLoginAsync(EmpUser, EmpPass);
    }

    void ExecuteExitEmployeePanel(object? parameter)
    {
        EmployeeName = "";
        IsSecretOpen = false;
        // Returns to the state saved at panel entry. A saved value of EmployeePanel falls back to
        // LockScreen, and the saved state is then reset to LockScreen.
        State = _stateBeforePanel == ClientState.EmployeePanel ? ClientState.LockScreen : _stateBeforePanel;
        _stateBeforePanel = ClientState.LockScreen;
        EmpUser = EmpPass = "";
        EmpPanelStatus = "";
    }

    async void ExecuteCloseClient(object? parameter)
    {
        // The logout sync finishes, or waits up to 15 seconds, before shutdown. The shutdown
        // notice is not awaited, and the 150 ms sleep blocks the UI thread before teardown goes
        // on.
        Services.ClientService.SetMouseSpeed(10);
        await EndSessionAndWaitAsync();
        _ = _client.SendSafeShutdownAsync();
        Thread.Sleep(150);
        SplashWindow.ShowTransition("Closing...");
        App.StopProcessKiller();
        App.RevertClientShell();
        App.RestartExplorer();
        // ShuttingDown is set before Shutdown is called.
        App.ShuttingDown = true;
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Hands the staged update to Rennetor.Updater.exe beside the client, which waits for this
    /// process (its first argument) to exit, copies the staging folder over the app folder and
    /// starts the client again. Without the updater the client stays on its version.
    /// </summary>
    void ApplyUpdateAndRestart()
    {
        string updater = Path.Combine(AppContext.BaseDirectory, "Rennetor.Updater.exe");
        // With no updater beside the client, the staged update is left alone.
        if (!File.Exists(updater)) return;
        Process.Start(new ProcessStartInfo(updater, Environment.ProcessId.ToString()) { UseShellExecute = true });
        App.ShuttingDown = true;
        System.Windows.Application.Current.Shutdown();
    }

    async void ExecuteEmpShutdown(object? parameter)
    {
        // After the session ends, Windows shuts down at once with "shutdown /s /t 0".
        await EndSessionAndWaitAsync();
        _ = _client.SendSafeShutdownAsync();
        Thread.Sleep(150);
        Process.Start("shutdown", "/s /t 0");
    }

    async void ExecuteEmpRestart(object? parameter)
    {
        // Same steps as shutdown, but restarts with "/r".
        await EndSessionAndWaitAsync();
        _ = _client.SendSafeShutdownAsync();
        Thread.Sleep(150);
        Process.Start("shutdown", "/r /t 0");
    }

    async void ExecuteEmpLogoutWindows(object? parameter)
    {
        await EndSessionAndWaitAsync();
        // Signs out of Windows with "shutdown /l", with no shutdown notice sent first.
        Process.Start("shutdown", "/l");
    }

    void ExecuteEmpOpenTaskManager(object? parameter)
    {
        try
        {
            // The DisableTaskMgr policy value is removed so task manager can start. A missing key
            // or value is ignored.
            using var policyKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System", true);
            policyKey?.DeleteValue("DisableTaskMgr", false);
        }
        catch { }
        // The window drops off the top so task manager can be seen.
        _topmostOverride = false;
        OnP(nameof(IsTopmost));
        App.TaskManagerAllowed = true;
        try { Process.Start(new ProcessStartInfo("Taskmgr.exe") { UseShellExecute = true }); } catch { }
        // After 2 seconds, on the thread pool, the policy is written back as 1.
        Task.Delay(2000).ContinueWith(_ =>
        {
            try
            {
                using var restoreKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\System");
                restoreKey.SetValue("DisableTaskMgr", 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch { }
        });
        // After 30 seconds the App flag is cleared and the topmost choice returns to the state.
        Task.Delay(30000).ContinueWith(_ =>
        {
            App.TaskManagerAllowed = false;
            Dispatch(() => { _topmostOverride = null; OnP(nameof(IsTopmost)); });
        });
    }

    async void ExecuteEmpDeleteConfigRestart(object? parameter)
    {
        await EndSessionAndWaitAsync();
        // Deleting the config makes the new copy start with no saved settings.
        try { if (File.Exists(ConfigPath)) File.Delete(ConfigPath); } catch { }
        // A new copy of this executable starts before the current one shuts down.
        Process.Start(Process.GetCurrentProcess().MainModule!.FileName);
        App.ShuttingDown = true;
        System.Windows.Application.Current.Shutdown();
    }

    async void ExecuteAdminMode(object? parameter)
    {
        // Toggles admin mode. Server requests reach here through the same command.
        _isAdminMode = !_isAdminMode;
        App.IsAdminMode = _isAdminMode;
        SplashWindow splash;
        if (_isAdminMode)
        {
            // A session still running, including one left open behind the staff panel, ends before
            // admin mode starts.
            if (IsActiveSession || _stateBeforePanel == ClientState.ActiveSession)
                await EndSessionAndWaitAsync();
            // The panel's return target is reset, since the session is gone.
            _stateBeforePanel = ClientState.LockScreen;
            splash = SplashWindow.ShowTransition("Entering admin mode...");
            await Task.Delay(200);
            // Security restrictions are turned off, then the App cleanup and shell steps run while
            // the main window is hidden.
            SecurityEnabled = false;
            App.RevertAllForCleanStart();
            App.RevertCustomCursors();
            System.Windows.Application.Current.Dispatcher.Invoke(() => { System.Windows.Application.Current.MainWindow.Visibility = Visibility.Collapsed; });
            App.SuspendShell();
            App.RestartExplorer();
            await Task.Delay(400);
            splash.CloseSplash();
            _ = System.Windows.Application.Current.Dispatcher.BeginInvoke(() => new AdminModeToastWindow().Show());
        }
        else
        {
            IsSecretOpen = false;
            EmployeeName = "";
            // Leaving admin mode returns to the lock screen and restores security, the client
            // shell and cursors. Explorer is killed on a background thread so the UI stays
            // responsive.
            State = ClientState.LockScreen;
            App.SaveOriginalCursors();
            App.ClearExplorerWantedFlag();
            SecurityEnabled = true;
            App.SetClientAsShell();
            App.RunLogoutCleanup(RegisteredAppProcessNames());
            splash = SplashWindow.ShowTransition("Returning to kiosk...");
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                System.Windows.Application.Current.MainWindow.Visibility = Visibility.Visible;
                System.Windows.Application.Current.MainWindow.Activate();
            });
            await Task.Run(() => App.KillExplorer());
            App.ResumeShell();
            App.ApplyCustomCursors();
            await Task.Delay(400);
            splash.CloseSplash();
        }
        // When offline, the mode is not sent here. ConnectAsync and the retry timer send it after
        // reconnecting while admin mode is on.
        if (_client.IsConnected)
            await _client.SendAdminModeAsync(_isAdminMode);
    }

    void ExecuteSelectLeaderboardWeekly(object? parameter) => LeaderboardPeriod = LeaderboardPeriod.Weekly;

    void ExecuteSelectLeaderboardMonthly(object? parameter) => LeaderboardPeriod = LeaderboardPeriod.Monthly;

    void ExecuteToggleNewsPopup(object? parameter) => ShowNewsPopup = !ShowNewsPopup;

    void ExecuteToggleLeaderboardPopup(object? parameter) => ShowLeaderboardPopup = !ShowLeaderboardPopup;

    void ExecuteToggleHelpPopup(object? parameter) => ShowHelpPopup = !ShowHelpPopup;

    async void ExecuteOpenTransactions(object? parameter)
    {
        DbgLog($"OpenTransactionsCommand: _memberId={_memberId}");
        // Guests and logged-out screens have no member id, so nothing is requested. The dialog
        // opens from MemberTransactionListReceived.
        if (_memberId <= 0) return;
        await _client.GetMemberTransactionsAsync(_memberId);
    }

    async void ExecuteOpenOnlineMembers(object? parameter) => await _client.GetOnlineMembersAsync();

    async void ExecuteOpenMilestone(object? parameter)
    {
        DbgLog($"OpenMilestoneCommand: _memberId={_memberId}");
        // The dialog opens from MilestoneProgressReceived.
        if (_memberId <= 0) return;
        await _client.GetMilestoneProgressAsync(_memberId);
    }

    void ExecuteOpenHardwareInfo(object? parameter)
    {
        Dispatch(() =>
        {
            // The dim overlay covers the main window while the modal dialog is open.
            ShowDimOverlay = true;
            new Rennetor.Client.Dialogs.HardwareInfoDialog().ShowDialog();
            ShowDimOverlay = false;
        });
    }

    void ExecuteOpenPing(object? parameter)
    {
        Dispatch(() =>
        {
            ShowDimOverlay = true;
            new Rennetor.Client.Dialogs.PingDialog().ShowDialog();
            ShowDimOverlay = false;
        });
    }

    void ExecuteOpenBooking(object? parameter)
    {
        // Booking needs an active session. The dialog gets the seat count and device names from
        // the feature flags.
        if (!IsActiveSession) return;
        Dispatch(() =>
        {
            ShowDimOverlay = true;
            new Rennetor.Client.Dialogs.ClientBookingDialog(_memberId, _memberName, ComputerNumber, _totalComputers, _computerNames, _client).ShowDialog();
            ShowDimOverlay = false;
        });
    }

    void ExecuteOpenAccentColor(object? parameter)
    {
        DbgLog($"OpenAccentColorCommand: _memberId={_memberId}");
        // Only members can pick an accent. A color returned by the dialog is applied to the theme
        // at once.
        if (_memberId <= 0) return;
        Dispatch(() =>
        {
            ShowDimOverlay = true;
            try
            {
                var dialog = new Rennetor.Client.Dialogs.AccentColorPickerDialog(_memberId, AllowedAccentColors, MemberAccentColor, MemberAccentColor2, _client);
                dialog.ShowDialog();
                // An empty ChosenColor means no pick, so the theme is left unchanged.
                if (!string.IsNullOrEmpty(dialog.ChosenColor))
                    ApplyMemberAccentColor(dialog.ChosenColor);
            }
            catch (Exception ex) { DbgLog($"OpenAccentColorCommand EXCEPTION: {ex}"); }
            finally { ShowDimOverlay = false; }
        });
    }

    void ExecuteOpenGameWish(object? parameter)
    {
        // The game wish dialog gets the connection and sends the wish itself.
        if (!IsActiveSession) return;
        Dispatch(() =>
        {
            ShowDimOverlay = true;
            new Rennetor.Client.Dialogs.GameWishDialog(_memberId, _memberName, _client).ShowDialog();
            ShowDimOverlay = false;
        });
    }

    async void ExecuteSendHelp(object? parameter)
    {
        // Help can be requested once a minute, timed in UTC. For example, a request 45 seconds
        // after the last one shows a toast with 15 seconds to wait.
        if (!IsActiveSession) return;
        var sinceLast = DateTime.UtcNow - _lastHelpSent;
        if (sinceLast.TotalSeconds < 60)
        {
            int remaining = 60 - (int)sinceLast.TotalSeconds;
            Dispatch(() => new MessageToastWindow(
                string.Format(Rennetor.Client.Services.Strings2.S("Str.Toast.HelpCooldown"), remaining),
                Rennetor.Client.Services.Strings2.S("Str.Toast.HelpTitle")).Show());
            return;
        }
        _lastHelpSent = DateTime.UtcNow;
        // A blank message is sent as null. Otherwise it is trimmed.
        await _client.SendHelpRequestAsync(ComputerNumber, _memberName, string.IsNullOrWhiteSpace(HelpMessage) ? null : HelpMessage.Trim());
        HelpMessage = "";
        ShowHelpPopup = false;
        Dispatch(() => new MessageToastWindow(
            Rennetor.Client.Services.Strings2.S("Str.Toast.HelpSent"),
            Rennetor.Client.Services.Strings2.S("Str.Toast.HelpTitle")).Show());
    }

    async void ExecuteToggleLeaderboardOptOut(object? parameter)
    {
        if (_memberId <= 0) return;
        // Only opting out asks for confirmation. Opting back in is immediate.
        bool optOut = !LeaderboardOptOut;
        if (optOut && DarkMessageBox.Show("You will be hidden from all leaderboards.\nOther players won't see your ranking.\n\nOpt out?", "Leaderboard Opt-Out", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes)
        {
            // The box ticked itself when clicked; its one-way binding is read again to untick it.
            OnP(nameof(LeaderboardOptOut));
            return;
        }
        // The local flag changes before the request is sent.
        LeaderboardOptOut = optOut;
        await _client.SetLeaderboardOptOutAsync(_memberId, optOut);
    }

    async void ExecuteEmpGuestPostpaid(object? parameter)
    {
        EmpPanelStatus = "Starting guest session...";
        // Offline guest sessions need cached license info that is still valid. Online, the request
        // goes to the server and nothing changes locally here.
        if (!_client.IsConnected)
        {
            if (LicenseCache.HasNoCache())
            {
                EmpPanelStatus = "Cannot start offline session — no license info cached yet. Connect to the server at least once first.";
                return;
            }
            if (!LicenseCache.IsLicenseValid())
            {
                EmpPanelStatus = "Cannot start offline session — license has expired.";
                return;
            }
            StartOfflineGuestSession(true, 0);
            EmpPanelStatus = "Guest session started offline.";
        }
        else
        {
            await _client.EmpStartGuestSessionAsync(false, 0);
        }
    }

    async void ExecuteEmpGuestPrepaid(object? parameter)
    {
        // Minutes must be a positive whole number. For example, "90" is accepted, while "0" and
        // "1.5" are rejected.
        if (!int.TryParse(EmpPrepaidMinutes, out var minutes) || minutes <= 0)
        {
            EmpPanelStatus = "Enter valid minutes.";
            return;
        }
        EmpPanelStatus = $"Starting {minutes}-minute session...";
        if (!_client.IsConnected)
        {
            if (LicenseCache.HasNoCache())
            {
                EmpPanelStatus = "Cannot start offline session — no license info cached yet. Connect to the server at least once first.";
                return;
            }
            if (!LicenseCache.IsLicenseValid())
            {
                EmpPanelStatus = "Cannot start offline session — license has expired.";
                return;
            }
            StartOfflineGuestSession(false, minutes);
            EmpPanelStatus = $"{minutes}-min guest session started offline.";
        }
        else
        {
            await _client.EmpStartGuestSessionAsync(true, minutes);
        }
    }

    async void ExecuteEmpUnlockMember(object? parameter)
    {
        // A blank username is rejected. The result is reported through EmpPanelSuccess or
        // EmpPanelError.
        if (string.IsNullOrWhiteSpace(EmpActionUsername)) { EmpPanelStatus = "Enter a username."; return; }
        EmpPanelStatus = "Unlocking...";
        await _client.EmpUnlockMemberAsync(EmpActionUsername.Trim());
    }

    async void ExecuteEmpAdminLogin(object? parameter)
    {
        if (string.IsNullOrWhiteSpace(EmpActionUsername)) { EmpPanelStatus = "Enter a username."; return; }
        EmpPanelStatus = "Logging in...";
        await _client.EmpAdminLoginAsync(EmpActionUsername.Trim());
    }

    void ExecuteLaunchApp(object? parameter)
    {
        // The app needs a LaunchUri or an executable path. A set executable path must resolve on
        // disk, or nothing happens.
        var app = parameter as ClientApp;
        if (app == null) return;
        bool hasUri = !string.IsNullOrWhiteSpace(app.LaunchUri);
        bool hasExe = !string.IsNullOrWhiteSpace(app.ExePath);
        if (!hasUri && !hasExe) return;
        string? exePath = hasExe ? ResolveExePath(app) : null;
        if (hasExe && exePath == null) return;
        // With security on, an app not flagged DisableSecurity is blocked when its file name is on
        // the kill lists.
        if (hasExe && SecurityEnabled && !app.DisableSecurity && IsSecurityBlocked(exePath!))
        {
            DarkMessageBox.Show("This application is blocked by security settings.", "Blocked", MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        // For games, a copy of the same game already running can be closed and relaunched. Any
        // other running game must be closed first, after the user confirms.
        if (app.Type == AppType.Game)
        {
            var runningGames = FindRunningGames();
            if (runningGames.Any(g => g.Id == app.Id))
            {
                if (DarkMessageBox.ShowChoice(app.Name + " is already running.", "Game Already Running", "Close & Relaunch", "Keep Running") != 1)
                    return;
                KillGameProcesses(app);
            }
            var otherGames = runningGames.Where(g => g.Id != app.Id).ToList();
            if (otherGames.Count > 0)
            {
                var names = string.Join(", ", otherGames.Select(g => g.Name));
                if (DarkMessageBox.ShowChoice($"Opening {app.Name} will close {names}.", "Game Running", "Run " + app.Name, "Cancel") != 1)
                    return;
                foreach (var other in otherGames) KillGameProcesses(other);
                // The tracked foreground process is also killed and its play time reported.
                lock (_trackLock)
                {
                    if (IsProcessAlive(_trackedPid))
                    {
                        try { Process.GetProcessById(_trackedPid).Kill(); } catch { }
                    }
                    FlushTrackedNoLock();
                }
            }
        }

        // The shell is suspended for flagged apps, or when the process name contains "ts3client".
        bool needsShellSuspend = app.SuspendShellOnLaunch
            || (hasExe && ResolveProcessName(app).IndexOf("ts3client", StringComparison.OrdinalIgnoreCase) >= 0);
        // The process killer needs pausing only when security is on and the app is exempt from it.
        bool needsKillerSuspend = app.DisableSecurity && SecurityEnabled;
        bool needsMinimize = app.AllowExclusiveFullscreen || needsShellSuspend;
        var overrideProfile = app.AppSecurityProfile;
        // The current profile is saved so it can be restored after the app exits.
        var savedProfile = overrideProfile != null ? App.CurrentSecurityProfile : null;

        // Undoes each change made for this launch. A minimized window comes back maximized and,
        // outside admin mode, is forced on top and to the foreground for 1 second.
        void RestoreAfterLaunch()
        {
            if (needsShellSuspend) App.ResumeShell();
            if (needsKillerSuspend) App.StartProcessKiller();
            if (overrideProfile != null && savedProfile != null) App.OverrideProfile(savedProfile);
            if (needsMinimize && System.Windows.Application.Current.MainWindow != null)
            {
                System.Windows.Application.Current.MainWindow.WindowState = WindowState.Maximized;
                if (!App.IsAdminMode)
                {
                    _topmostOverride = true;
                    OnP(nameof(IsTopmost));
                    App.BringMainWindowToForeground();
                    Task.Delay(1000).ContinueWith(_ => Dispatch(() =>
                    {
                        _topmostOverride = null;
                        OnP(nameof(IsTopmost));
                    }));
                }
            }
        }

        try
        {
            // The temporary changes are applied before the process starts, so the app starts with
            // them in force.
            if (needsShellSuspend) App.SuspendShell();
            if (needsKillerSuspend) App.StopProcessKiller();
            if (overrideProfile != null) App.OverrideProfile(overrideProfile);
            if (needsMinimize && System.Windows.Application.Current.MainWindow != null)
                System.Windows.Application.Current.MainWindow.WindowState = WindowState.Minimized;

            Process? launched;
            // A LaunchUri wins over the executable. The executable gets its launch parameters and
            // working folder with client variables expanded.
            if (hasUri)
                launched = Process.Start(new ProcessStartInfo(app.LaunchUri!) { UseShellExecute = true });
            else
                launched = Process.Start(new ProcessStartInfo(exePath!, ExpandClientVars(app.LaunchParams))
                {
                    WorkingDirectory = ExpandClientVars(app.WorkingDir),
                    UseShellExecute = true
                });

            // A restore task is needed only when something was changed for this launch.
            if (needsShellSuspend || needsKillerSuspend || overrideProfile != null || needsMinimize)
            {
                if (launched != null)
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            // An exit within 3 seconds is treated as a launcher handing off.
                            // Otherwise the task waits for the real exit.
                            bool exitedQuickly = launched.WaitForExit(3000);
                            if (!exitedQuickly) launched.WaitForExit();
                            if (needsShellSuspend && exitedQuickly)
                            {
                                // The launcher handed off to the real client process; wait for that one instead.
                                Process? client = null;
                                // For a shell-suspend app whose launcher exited quickly, the task
                                // polls up to 30 times at 500 ms, 15 seconds in all, for a live
                                // ts3client process and then waits for it.
                                for (int i = 0; i < 30 && client == null; i++)
                                {
                                    Thread.Sleep(500);
                                    client = Process.GetProcessesByName("ts3client")
                                        .Concat(Process.GetProcessesByName("ts3client_win64"))
                                        .Concat(Process.GetProcessesByName("ts3client_win32"))
                                        .FirstOrDefault(p =>
                                        {
                                            try { return !p.HasExited; }
                                            catch { return false; }
                                        });
                                }
                                try { client?.WaitForExit(); } catch { }
                            }
                        }
                        catch { }
                        finally { Dispatch(RestoreAfterLaunch); }
                    });
                }
                else
                {
                    // Process.Start can return null when the shell hands off to an existing
                    // process. The changes are then undone at once.
                    Dispatch(RestoreAfterLaunch);
                }
            }
        }
        catch (Exception ex)
        {
            // A failed start undoes the changes before showing the error.
            Dispatch(RestoreAfterLaunch);
            DarkMessageBox.Show("Launch error: " + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
        }
    }

    /// <summary>
    /// Takes a Task so it can be passed straight to ContinueWith.
    /// </summary>
    void ClearTopmostOverride(Task _)
    {
        Dispatch(() =>
        {
            _topmostOverride = null;
            OnP(nameof(IsTopmost));
        });
    }

    void ExecuteAcceptRules(object? parameter)
    {
        // Ignored while the countdown runs. The acceptance is sent without awaiting.
        if (!CanAcceptRules) return;
        ShowRulesGate = false;
        _ = _client.AcceptRulesAsync(_memberId);
    }

    void ExecuteViewRules(object? parameter)
    {
        // Read-only viewing shows the rules with no countdown.
        IsViewingRulesOnly = true;
        RulesSecondsLeft = 0;
        ShowRulesGate = true;
    }

    void ExecuteCloseRulesView(object? parameter)
    {
        ShowRulesGate = false;
        IsViewingRulesOnly = false;
    }

    async void ExecuteRequestProduct(object? parameter)
    {
        // Needs a product and a positive quantity. The request carries the session id, so a
        // request outside a session sends null.
        if (RequestProduct == null || RequestQty <= 0) return;
        await _client.RequestProductAsync(new ProductRequest
        {
            ProductId      = RequestProduct.Id,
            ProductName    = RequestProduct.Name,
            Quantity       = RequestQty,
            UnitPrice      = RequestProduct.Price,
            SessionId      = _activeSessionId,
            ComputerNumber = ComputerNumber
        });
        // Shown right after sending. ProductRequestResult replaces it with the server's message.
        RequestStatus = "Request sent. Waiting for admin approval.";
    }

    void ExecuteOpenProductOrder(object? parameter)
    {
        Dispatch(() =>
        {
            ShowDimOverlay = true;
            // The dialog gets a copy of the product list and sends its requests through the
            // callback.
            new Rennetor.Client.Dialogs.ClientProductOrderDialog(
                AvailableProducts.ToList(),
                CurrentCurrencyCode,
                _activeSessionId,
                ComputerNumber,
                async req => await _client.RequestProductAsync(req)).ShowDialog();
            ShowDimOverlay = false;
        });
    }

    void ExecuteOpenTransferDialog(object? parameter)
    {
        TransferDestUsername = "";
        TransferAmount = "";
        TransferError = "";
        TransferPassword = "";
        // Seeded with the current balance, then refreshed by the server through
        // MemberBalanceRefreshed.
        TransferAvailableBalance = _memberBalance;
        ShowTransferDialog = true;
        _ = _client.RequestMemberBalanceAsync();
    }

    void ExecuteCloseTransferDialog(object? parameter) => ShowTransferDialog = false;

    async void ExecuteSubmitTransfer(object? parameter)
    {
        if (string.IsNullOrWhiteSpace(TransferDestUsername)) { TransferError = "Enter destination username."; return; }
        // decimal.TryParse reads the current culture's number format. Zero, negative and
        // unparsable amounts are rejected.
        if (!decimal.TryParse(TransferAmount, out var amount) || amount <= 0) { TransferError = "Enter a valid positive amount."; return; }
        // Checked against the available balance shown in the dialog. The server gives the final
        // answer through TransferBalanceResult.
        if (amount > _transferAvailableBalance) { TransferError = "Insufficient balance."; return; }
        if (string.IsNullOrWhiteSpace(TransferPassword)) { TransferError = "Enter your password."; return; }
        TransferError = "";
        await _client.TransferBalanceAsync(TransferPassword, TransferDestUsername.Trim(), amount);
        // The password is cleared after sending, whatever the result.
        TransferPassword = "";
    }

    void ExecuteOpenGiftDialog(object? parameter)
    {
        GiftDestUsername = "";
        GiftError = "";
        SelectedGiftOffer = null;
        // Old offers are cleared so none show before the server's list arrives. An empty reply
        // closes the dialog.
        ActiveOffers.Clear();
        ShowGiftDialog = true;
        _ = _client.RequestMemberOffersAsync(_memberId);
    }

    void ExecuteCloseGiftDialog(object? parameter) => ShowGiftDialog = false;

    async void ExecuteSubmitGift(object? parameter)
    {
        if (SelectedGiftOffer == null) { GiftError = "Select an offer to gift."; return; }
        if (string.IsNullOrWhiteSpace(GiftDestUsername)) { GiftError = "Enter destination username."; return; }
        GiftError = "";
        // While the dialog is open, the server's answer comes through EmpPanelSuccess or
        // EmpPanelError.
        await _client.SubmitGiftRequestAsync(_memberId, GiftDestUsername.Trim(), SelectedGiftOffer.OfferPackageId);
    }

    /// <summary>
    /// The shape of app_cache.json, written and read with Newtonsoft.Json.
    /// </summary>
    private record AppCacheData(List<ClientApp> Apps, List<AppCategory> Categories);
}
