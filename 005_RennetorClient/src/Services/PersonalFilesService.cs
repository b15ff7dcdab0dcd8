/*
 * Synchronizes per-config user data between this machine and the server over the ClientService
 * connection, using configs that a server push replaces wholesale. At logout, each active config
 * is packed (a folder into a ZIP of filtered top-level entries, or a registry key into JSON),
 * checked against its size limit, SHA-256 hashed and sent in base64 chunks. Local data is deleted
 * only after the server confirms within the timeout. At login, each config is downloaded by
 * collecting chunk events up to the last one and verified, then the local data is optionally
 * cleaned and the result extracted or imported. Upload and download subscribe to client events
 * only while they run and match replies by config name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Rennetor.Shared.Models;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Rennetor.Client.Services;

/// <summary>
/// Handles Personal User Files on the client:
///   Logout  → for each active config, compress/export and upload to server.
///             Optionally deletes local data after a confirmed upload.
///   Login   → for each active config, download and extract, optionally
///             deleting local data first.
/// </summary>
public class PersonalFilesService
{
    /// <summary>
    /// 384 KiB of binary becomes 524,288 base64 characters, so each chunk message stays under 1 MB;
    /// a 1,000,000-byte payload becomes 3 chunks.
    /// </summary>
    private const int ChunkSize = 384 * 1024; // <1MB binary → ~512KB base64
    /// <summary>
    /// Caps each wait for the server: after the last upload chunk is sent, and after a download is
    /// requested.
    /// </summary>
    private const int NetworkTimeoutSeconds = 15;
    private readonly ClientService _client;
    /// <summary>
    /// Both flows take a ToList snapshot at their start, so a push that arrives during a sync only
    /// affects the next run.
    /// </summary>
    private List<PersonalFileConfig> _configs = new();

    // ─── Progress reporting (fired for each config processed) ─────────────
    public event Action<string>? ProgressChanged;

    // ─────────────────────────────────────────────────────────────────────────
    // Constructor & server push subscription
    // ─────────────────────────────────────────────────────────────────────────

    public PersonalFilesService(ClientService client)
    {
        _client = client;
        // A null list from the server is stored as empty, so the Where filters below never see
        // null.
        _client.PersonalFilesConfigReceived += list => _configs = list ?? new();
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Logout flow: compress → upload
    // ─────────────────────────────────────────────────────────────────────────

    public async Task RunLogoutSyncAsync(bool isGuest, Action onComplete)
    {
        // An exception stops the remaining configs silently, but the finally block still notifies
        // the server and calls onComplete, so the caller is released on every path.
        try
        {
            // Guests upload nothing; only FileSystem configs that have a guest default path and
            // DeleteLocalAtLogout get their scoped local entries wiped.
            if (isGuest)
            {
                foreach (var cfg in _configs.Where(c => c.IsActive
                                                          && c.Type == PersonalFileType.FileSystem
                                                          && !string.IsNullOrWhiteSpace(c.GuestDefaultPath)
                                                          && c.DeleteLocalAtLogout).ToList())
                {
                    var dir = ExpandPath(cfg.Directory);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        DeleteScopedEntries(cfg, dir);
                }
                return;
            }

            // Without a connection nothing can be confirmed, so nothing is uploaded or deleted;
            // the finally block still runs.
            if (!_client.IsConnected) return;
            foreach (var cfg in _configs.Where(c => c.IsActive).ToList())
            {
                ProgressChanged?.Invoke($"Saving '{cfg.Name}'…");
                await UploadOneAsync(cfg);
            }
        }
        catch { }
        finally
        {
            // This task is not awaited, so onComplete runs without waiting for the notification to
            // finish.
            _client.NotifyPersonalFilesLogoutSyncCompleteAsync();
            onComplete();
        }
    }

    private async Task UploadOneAsync(PersonalFileConfig cfg)
    {
        // A unique name per call keeps configs from colliding, and the finally block removes the
        // file whether packing, upload or cleanup succeeds or throws.
        var tempFile = Path.Combine(Path.GetTempPath(), $"puf_{Guid.NewGuid():N}.tmp");
        try
        {
            var ok = cfg.Type == PersonalFileType.Registry
                ? TryExportRegistry(cfg, tempFile)
                : TryCompressFolder(cfg, tempFile);

            // False means no key or folder, nothing matched the filters, or no file was added, so
            // nothing is uploaded and nothing local is deleted.
            if (!ok) return;

            var fileInfo = new FileInfo(tempFile);
            // The limit is widened to long before multiplying so large limits don't overflow int;
            // 50 MB gives 52,428,800 bytes.
            if (fileInfo.Length > (long)cfg.MaxSizeMb * 1024 * 1024)
            {
                ProgressChanged?.Invoke($"'{cfg.Name}' exceeds its {cfg.MaxSizeMb}MB limit — skipped.");
                return;
            }

            var bytes = await File.ReadAllBytesAsync(tempFile);
            var checksum = ComputeChecksum(bytes);

            var success = await UploadBytesAsync(cfg.Name, bytes, checksum);

            // STRICT: only clean local up if the server confirmed save.
            if (success && cfg.DeleteLocalAtLogout)
            {
                // For registry configs, the whole key tree is removed when no ValueName is set,
                // otherwise only that value. For folders, the same filters that built the archive
                // are resolved again.
                if (cfg.Type == PersonalFileType.Registry)
                    DeleteRegistryData(cfg);
                else
                {
                    var dir = ExpandPath(cfg.Directory);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        DeleteScopedEntries(cfg, dir);
                }
            }
        }
        catch { }
        finally
        {
            TryDeleteFile(tempFile);
        }
    }

    private async Task<bool> UploadBytesAsync(string configName, byte[] bytes, string checksum)
    {
        // Completed by the shared upload-result event; the handler ignores results for other
        // config names, and the error text goes unused.
        var tcs = new TaskCompletionSource<bool>();

        void handler(string name, bool success, string? error)
        {
            if (name == configName) tcs.TrySetResult(success);
        }

        // The handler is subscribed before Begin is sent so that a fast reply can't be missed; the
        // finally block unsubscribes on timeout or exception too.
        _client.PersonalFileUploadCompleted += handler;
        try
        {
            await _client.SendPersonalFileUploadBeginAsync(configName, bytes.Length, checksum);

            // Each chunk repeats the total count, size and checksum, so the receiver can tell
            // which chunk is last and verify the whole payload.
            var totalChunks = TotalChunks(bytes.Length);
            for (int i = 0; i < totalChunks; i++)
            {
                await _client.SendPersonalFileUploadChunkAsync(new PersonalFileChunk
                {
                    ConfigName = configName,
                    ChunkIndex = i,
                    TotalChunks = totalChunks,
                    TotalSize = bytes.Length,
                    Checksum = checksum,
                    Data = ChunkData(bytes, i)
                });
            }

            // The timeout starts only after the last chunk. If it wins, the upload counts as
            // failed and local data is kept. Reading Result does not block, because the task has
            // already completed.
            var done = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(NetworkTimeoutSeconds)));
            return done == tcs.Task && tcs.Task.Result;
        }
        finally { _client.PersonalFileUploadCompleted -= handler; }
    }


    // ─────────────────────────────────────────────────────────────────────────
    // Login sequence: download → extract
    // ─────────────────────────────────────────────────────────────────────────

    public async Task RunLoginSyncAsync(bool isGuest, Action onComplete)
    {
        // No connection check is made here, and guests also pass through RestoreOneAsync, which
        // decides per config whether to download.
        try
        {
            // Iterate configs and run each one's restore logic.
            foreach (var cfg in _configs.Where(c => c.IsActive).ToList())
            {
                ProgressChanged?.Invoke($"Restoring '{cfg.Name}'…");
                await RestoreOneAsync(cfg, isGuest);
            }
        }
        catch { }
        finally
        {
            onComplete();
        }
    }

    private async Task RestoreOneAsync(PersonalFileConfig cfg, bool isGuest)
    {

        // Phase 1: Resolve Bytes (a guest with no default path has no history to pull). A failed
        // download keeps the local data; an empty one means nothing is stored on the server.
        byte[]? bytes = null;
        // Registered users always download; guests download only when the config has a default
        // path. Otherwise bytes stays null and only the cleanup below runs.
        if (!isGuest || !string.IsNullOrWhiteSpace(cfg.GuestDefaultPath))
        {
            bytes = await DownloadBytesAsync(cfg.Name);
            // Null means a timeout or a checksum mismatch, and returning here leaves the local
            // data untouched. An empty array means the server holds nothing and continues to
            // cleanup.
            if (bytes == null) return;
        }

        // Phase 2: Pre-Cleanup
        if (cfg.DeleteLocalAtLogout)
        {
            // Cleanup runs before extraction, so entries that are absent from the server copy do
            // not linger locally. When the server holds nothing, the scoped entries are simply
            // left empty.
            if (cfg.Type == PersonalFileType.Registry)
                DeleteRegistryData(cfg);
            else
            {
                var dir = ExpandPath(cfg.Directory);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    DeleteScopedEntries(cfg, dir);
            }
        }

        if (bytes == null || bytes.Length == 0)
            return; // Guest has no history to pull, or the server holds none

        // Phase 3: Apply Bytes to Disk
        var tempFile = Path.Combine(Path.GetTempPath(), $"puf_{Guid.NewGuid():N}.tmp");
        try
        {
            // The bytes are written to a temp file because both the ZIP reader and the registry
            // importer work from a path.
            await File.WriteAllBytesAsync(tempFile, bytes);

            if (cfg.Type == PersonalFileType.Registry)
                TryImportRegistry(cfg, tempFile);
            else
            {
                var dir = ExpandPath(cfg.Directory);
                // An unresolvable directory skips extraction; the finally block still removes the
                // temp file.
                if (string.IsNullOrEmpty(dir)) return;
                Directory.CreateDirectory(dir);
                // Existing files are overwritten, but files missing from the archive stay; only
                // the pre-cleanup above removes those.
                ExtractZipWithOverwrite(tempFile, dir);
            }
        }
        catch { }
        finally
        {
            TryDeleteFile(tempFile);
        }
    }

    private async Task<byte[]?> DownloadBytesAsync(string configName)
    {
        // Resolves to the assembled bytes, to an empty array when the server announces size 0, or
        // to null on a checksum mismatch; staying unset past the timeout also yields null.
        var doneTcs = new TaskCompletionSource<byte[]?>();
        // Chunks are appended in arrival order, and ChunkIndex is only used to spot the last one,
        // so correct output depends on chunks arriving in sequence.
        var buffer = new List<byte>();

        void onBegin((string name, long size, string checksum) e)
        {
            if (e.name != configName) return;
            if (e.size == 0) doneTcs.TrySetResult(Array.Empty<byte>()); // no data on server
        }

        void onChunk(PersonalFileChunk chunk)
        {
            if (chunk.ConfigName != configName) return;
            buffer.AddRange(Convert.FromBase64String(chunk.Data));

            // Only the chunk with index TotalChunks-1 completes the download; with 3 chunks,
            // indexes 0 and 1 return here.
            if (chunk.ChunkIndex < chunk.TotalChunks - 1) return;

            var assembled = buffer.ToArray();
            // A missing checksum skips verification, while a mismatch yields null so that
            // RestoreOneAsync keeps the local data.
            bool checksumOk = string.IsNullOrEmpty(chunk.Checksum)
                              || ComputeChecksum(assembled) == chunk.Checksum;
            doneTcs.TrySetResult(checksumOk ? assembled : null);
        }

        // Both handlers are attached before the request is sent so that no early event is lost,
        // and both are detached in the finally block.
        _client.PersonalFileDownloadBeginReceived += onBegin;
        _client.PersonalFileDownloadChunkReceived += onChunk;
        try
        {
            await _client.RequestPersonalFileDownloadAsync(configName);
            var done = await Task.WhenAny(doneTcs.Task, Task.Delay(TimeSpan.FromSeconds(NetworkTimeoutSeconds)));
            return done == doneTcs.Task ? doneTcs.Task.Result : null;
        }
        finally
        {
            _client.PersonalFileDownloadBeginReceived -= onBegin;
            _client.PersonalFileDownloadChunkReceived -= onChunk;
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Folder ↔ ZIP  (IncludeFiles / IncludeFolders / ExcludeFiles filters)
    // ─────────────────────────────────────────────────────────────────────────

    private static bool TryCompressFolder(PersonalFileConfig cfg, string destZipPath)
    {
        // A missing directory or no matching entries returns false, so nothing is uploaded.
        var rootDir = ExpandPath(cfg.Directory);
        if (string.IsNullOrWhiteSpace(rootDir) || !Directory.Exists(rootDir)) return false;

        var entries = ResolveScopedEntries(cfg, rootDir);
        if (entries.Count == 0) return false;

        // ZipArchiveMode.Create refuses an existing file, so any leftover at that path is removed
        // first.
        if (File.Exists(destZipPath)) File.Delete(destZipPath);
        int addedCount = 0;
        using (var zip = ZipFile.Open(destZipPath, ZipArchiveMode.Create))
        {
            foreach (var entry in entries)
            {
                if (File.Exists(entry))
                {
                    // Selected top-level files are stored under their bare names at the archive
                    // root.
                    zip.CreateEntryFromFile(entry, Path.GetFileName(entry));
                    addedCount++;
                }
                else if (Directory.Exists(entry))
                {
                    foreach (var file in Directory.EnumerateFiles(entry, "*", SearchOption.AllDirectories))
                    {
                        // Files inside selected folders keep their path relative to the root with
                        // forward slashes, so root\Saves\a\b.dat becomes Saves/a/b.dat. Empty
                        // folders are not stored.
                        var relative = Path.GetRelativePath(rootDir, file).Replace('\\', '/');
                        zip.CreateEntryFromFile(file, relative);
                        addedCount++;
                    }
                }
            }
        }
        // An archive without any file must report failure so that an empty
        // backup is never uploaded.
        if (addedCount == 0)
        {
            TryDeleteFile(destZipPath);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Root-level files and folders selected by the config. ExcludeFiles always wins.
    /// </summary>
    private static List<string> ResolveScopedEntries(PersonalFileConfig cfg, string rootDir)
    {
        // Only the top level is filtered: a selected folder is taken whole, and ExcludeFiles is
        // not applied inside it. Empty include lists match nothing unless SyncEverything is set.
        var entries = new List<string>();
        var fileMatch   = SplitPatterns(cfg.IncludeFiles, "");
        var folderMatch = SplitPatterns(cfg.IncludeFolders, "");
        var exclude     = SplitPatterns(cfg.ExcludeFiles, "");

        foreach (var file in Directory.EnumerateFiles(rootDir, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(file);
            if (MatchesAny(name, exclude)) continue;
            if (cfg.SyncEverything || MatchesAny(name, fileMatch))
                entries.Add(file);
        }

        foreach (var dir in Directory.EnumerateDirectories(rootDir))
        {
            var name = Path.GetFileName(dir);
            if (MatchesAny(name, exclude)) continue;
            if (cfg.SyncEverything || MatchesAny(name, folderMatch))
                entries.Add(dir);
        }

        return entries;
    }

    private static void ExtractZipWithOverwrite(string zipPath, string destDir)
    {
        // The trailing separator makes the prefix test exact, so a root of C:\Data does not accept
        // C:\DataOld\x.
        var destRoot = Path.GetFullPath(destDir);
        if (!Path.EndsInDirectorySeparator(destRoot))
            destRoot += Path.DirectorySeparatorChar;

        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            // Directory entries have an empty Name and are skipped; their folders are created
            // below from each file's parent.
            if (string.IsNullOrEmpty(entry.Name)) continue;
            var outputPath = Path.GetFullPath(Path.Combine(destRoot, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            // Entries that resolve outside destRoot, for example through ..\ segments, are
            // skipped, and the comparison ignores case.
            if (!outputPath.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            entry.ExtractToFile(outputPath, overwrite: true);
        }
    }

    /// <summary>
    /// Splits on commas and semicolons, trimming entries and dropping blanks, so " *.ini ; Saves,"
    /// gives "*.ini" and "Saves". Blank input gives the fallback, or an empty list when the
    /// fallback is empty, as every caller here passes.
    /// </summary>
    private static List<string> SplitPatterns(string? raw, string? fallback)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.IsNullOrEmpty(fallback) ? new List<string>() : new List<string> { fallback };

        return raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                  .ToList();
    }

    private static bool MatchesAny(string fileName, List<string> patterns)
    {
        if (patterns.Count == 0) return false;
        foreach (var pattern in patterns)
        {
            // Convert glob (* ?) to regex.
            var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            // The match is anchored and ignores case: "*.sav" matches "Slot1.SAV" but not
            // "a.sav.bak", and "?" stands for exactly one character.
            if (Regex.IsMatch(fileName, regex, RegexOptions.IgnoreCase)) return true;
        }
        return false;
    }

    private static void DeleteScopedEntries(PersonalFileConfig cfg, string dir)
    {
        try
        {
            var entries = ResolveScopedEntries(cfg, dir);
            foreach (var entry in entries)
            {
                // The per-entry catch lets deletion continue past an entry that is locked or
                // denied.
                try
                {
                    if (File.Exists(entry))
                    {
                        // Attributes are reset first because File.Delete refuses read-only files.
                        File.SetAttributes(entry, FileAttributes.Normal);
                        File.Delete(entry);
                    }
                    else if (Directory.Exists(entry))
                    {
                        Directory.Delete(entry, recursive: true);
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Registry → JSON  (regedit .reg equivalent)
    // ─────────────────────────────────────────────────────────────────────────

    private class RegistryDump
    {
        /// <summary>
        /// Serialized to JSON on export and read back by TryImportRegistry, which recreates keys
        /// relative to KeyPath.
        /// </summary>
        public string KeyPath { get; set; } = "";
        public List<RegistryEntry> Entries { get; set; } = new();
    }

    private class RegistryEntry
    {
        public string SubPath { get; set; } = "";   // relative to KeyPath ("" = the key itself)
        public string Name { get; set; } = "";      // value name ("" = default value)
        public string Kind { get; set; } = "";      // RegistryValueKind
        public string Data { get; set; } = "";      // serialized per-kind representation
    }

    private static bool TryExportRegistry(PersonalFileConfig cfg, string destPath)
    {
        // A blank path or an unopenable key returns false, so UploadOneAsync uploads nothing.
        if (string.IsNullOrWhiteSpace(cfg.KeyPath)) return false;
        using var rootKey = OpenRegistryKey(cfg.KeyPath, writable: false);
        if (rootKey == null) return false;

        var dump = new RegistryDump { KeyPath = cfg.KeyPath };

        // With ValueName set, only that value of the root key is exported; otherwise the whole key
        // tree is walked.
        if (!string.IsNullOrWhiteSpace(cfg.ValueName))
        {
            if (TryGetValueKind(rootKey, cfg.ValueName, out var kind))
            {
                var raw = rootKey.GetValue(cfg.ValueName);
                if (raw != null)
                    dump.Entries.Add(new RegistryEntry
                    {
                        SubPath = "",
                        Name = cfg.ValueName,
                        Kind = kind.ToString(),
                        Data = SerializeRegValue(raw, kind)
                    });
            }
        }
        else
        {
            ExportKeyRecursive(rootKey, "", dump);
        }

        // An empty dump counts as failure, so no empty backup is uploaded.
        if (dump.Entries.Count == 0) return false;
        File.WriteAllText(destPath, JsonConvert.SerializeObject(dump));
        return true;
    }

    private static void ExportKeyRecursive(RegistryKey key, string subPath, RegistryDump dump)
    {
        foreach (var name in key.GetValueNames())
        {
            if (!TryGetValueKind(key, name, out var kind)) continue;
            var raw = key.GetValue(name);
            if (raw == null) continue;
            dump.Entries.Add(new RegistryEntry
            {
                SubPath = subPath,
                Name = name,
                Kind = kind.ToString(),
                Data = SerializeRegValue(raw, kind)
            });
        }

        foreach (var sub in key.GetSubKeyNames())
        {
            using var child = key.OpenSubKey(sub, writable: false);
            if (child == null) continue;
            // SubPath joins key names with backslashes relative to the root, so root\A\B is
            // recorded as "A\B", which CreateSubKey accepts on import.
            var childPath = string.IsNullOrEmpty(subPath) ? sub : $"{subPath}\\{sub}";
            ExportKeyRecursive(child, childPath, dump);
        }
    }

    private static bool TryImportRegistry(PersonalFileConfig cfg, string sourcePath)
    {
        var json = File.ReadAllText(sourcePath);
        var dump = JsonConvert.DeserializeObject<RegistryDump>(json);
        if (dump == null || string.IsNullOrWhiteSpace(dump.KeyPath)) return false;

        // A writable open goes through CreateSubKey, so a missing root key is created before the
        // values are written.
        using var rootKey = OpenRegistryKey(dump.KeyPath, writable: true);
        if (rootKey == null) return false;

        foreach (var entry in dump.Entries)
        {
            // Entries whose kind name does not parse are skipped.
            if (!Enum.TryParse<RegistryValueKind>(entry.Kind, out var kind)) continue;
            var target = string.IsNullOrEmpty(entry.SubPath)
                ? rootKey
                : rootKey.CreateSubKey(entry.SubPath, writable: true);
            if (target == null) continue;

            try
            {
                var value = DeserializeRegValue(entry.Data, kind);
                target.SetValue(entry.Name, value, kind);
            }
            finally
            {
                // The root key stays open for the remaining entries.
                if (!ReferenceEquals(target, rootKey)) target.Dispose();
            }
        }
        return true;
    }

    private static void DeleteRegistryData(PersonalFileConfig cfg)
    {
        if (string.IsNullOrWhiteSpace(cfg.KeyPath)) return;
        try
        {
            if (string.IsNullOrWhiteSpace(cfg.ValueName))
            {
                // Delete the whole key tree at KeyPath.
                var normalized = NormalizeKeyPath(cfg.KeyPath);
                // Splitting with a limit of 2 separates the hive from the rest, so
                // "HKCU\Software\X" yields the hive HKCU and the path "Software\X"; a bare hive
                // name has no second part and nothing is deleted.
                var parts = normalized.Split(new[] { '\\' }, 2);
                var hive = HiveFromName(parts[0]);
                if (hive != null && parts.Length > 1)
                    hive.DeleteSubKeyTree(parts[1], throwOnMissingSubKey: false);
            }
            else
            {
                using var key = OpenRegistryKey(cfg.KeyPath, writable: true);
                key?.DeleteValue(cfg.ValueName, throwOnMissingValue: false);
            }
        }
        catch { }
    }

    private static bool TryGetValueKind(RegistryKey key, string name, out RegistryValueKind kind)
    {
        // GetValueKind throws for a value that does not exist, which is reported as false so that
        // the value is skipped.
        try { kind = key.GetValueKind(name); return true; }
        catch { kind = RegistryValueKind.Unknown; return false; }
    }

    /// <summary>
    /// Binary and None become base64, DWord and QWord become decimal text, and MultiString becomes
    /// a JSON array; string kinds fall to the default branch and are stored as text.
    /// </summary>
    private static string SerializeRegValue(object raw, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.Binary     => Convert.ToBase64String((byte[])raw),
        RegistryValueKind.DWord      => ((int)raw).ToString(),
        RegistryValueKind.QWord      => ((long)raw).ToString(),
        RegistryValueKind.MultiString => JsonConvert.SerializeObject((string[])raw!),
        RegistryValueKind.None       => Convert.ToBase64String((byte[])raw),
        _                            => raw as string ?? (raw is byte[] b ? Convert.ToBase64String(b) : raw.ToString() ?? "")
    };

    /// <summary>
    /// Reverses SerializeRegValue. A parse failure propagates out of TryImportRegistry to the catch
    /// in RestoreOneAsync, which skips the config's remaining entries.
    /// </summary>
    private static object DeserializeRegValue(string data, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.Binary      => Convert.FromBase64String(data),
        RegistryValueKind.DWord       => int.Parse(data),
        RegistryValueKind.QWord       => long.Parse(data),
        RegistryValueKind.MultiString => JsonConvert.DeserializeObject<string[]>(data) ?? Array.Empty<string>(),
        RegistryValueKind.None        => Convert.FromBase64String(data),
        _                             => data
    };

    /// <summary>
    /// Long and short hive names are accepted in any case; any other name gives null, and the path
    /// is refused.
    /// </summary>
    private static RegistryKey? HiveFromName(string name) => name.Trim().ToUpperInvariant() switch
    {
        "HKEY_CURRENT_USER" or "HKCU" => Registry.CurrentUser,
        "HKLM" or "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
        "HKEY_CLASSES_ROOT" or "HKCR" => Registry.ClassesRoot,
        "HKEY_USERS" or "HKU"         => Registry.Users,
        _                             => null
    };

    /// <summary>
    /// Strip leading "Computer\" (case-insensitive) — regedit's "My Computer"
    /// namespace — so both "Computer\HKEY_CURRENT_USER\x" (how regedit shows
    /// it) and plain "HKEY_CURRENT_USER\x" backups open correctly everywhere.
    /// </summary>
    private static string NormalizeKeyPath(string? fullPath)
    {
        // Outer backslashes are trimmed before the prefix check, so " Computer\HKCU\Software\X\ "
        // becomes "HKCU\Software\X".
        var p = (fullPath ?? "").Trim().Trim('\\');
        var parts = p.Split(new[] { '\\' }, 2);
        if (parts.Length > 0 && parts[0].Equals("Computer", StringComparison.OrdinalIgnoreCase))
            p = parts.Length > 1 ? parts[1] : "";
        return p;
    }

    private static RegistryKey? OpenRegistryKey(string fullPath, bool writable)
    {
        var normalized = NormalizeKeyPath(fullPath);
        var parts = normalized.Split(new[] { '\\' }, 2);
        // A bare hive name leaves subPath empty, which opens the hive itself.
        var hive = HiveFromName(parts[0]);
        if (hive == null) return null;

        var subPath = parts.Length > 1 ? parts[1] : "";
        try
        {
            // Writable opens create missing keys, while read-only opens return null when the key
            // is absent.
            return writable ? hive.CreateSubKey(subPath, writable: true)
                            : hive.OpenSubKey(subPath, writable: false);
        }
        catch { return null; }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Path expansion & helpers
    // ─────────────────────────────────────────────────────────────────────────

    private static string ExpandPath(string? path)
        => Rennetor.Client.ViewModels.MainViewModel.ExpandClientVars(path);

    private static string ChunkData(byte[] bytes, int chunkIndex)
    {
        // Chunk 2 of a 1,000,000-byte array starts at 786,432 and takes the remaining 213,568
        // bytes.
        var offset = chunkIndex * ChunkSize;
        var length = Math.Min(ChunkSize, bytes.Length - offset);
        return Convert.ToBase64String(bytes, offset, length);
    }

    /// <summary>
    /// Rounds up with a floor of 1: 393,216 bytes gives 1 chunk, 393,217 gives 2, and 0 gives 1.
    /// </summary>
    private static int TotalChunks(int byteLength)
        => Math.Max(1, (int)Math.Ceiling(byteLength / (double)ChunkSize));

    private static string ComputeChecksum(byte[] bytes)
    {
        // Lowercase hex is compared as a plain string with the server's checksum in
        // DownloadBytesAsync, so both sides must produce the same form.
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
