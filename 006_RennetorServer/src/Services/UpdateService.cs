using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Rennetor.Server.Services;

/// <summary>One file of a deploy folder, as listed in the update manifest.</summary>
public class UpdateManifestEntry
{
    /// <summary>Path relative to the deploy folder, with '/' separators.</summary>
    public string RelPath { get; set; } = "";
    /// <summary>SHA-256 of the file, lowercase hex (the form the Admin and Client compute).</summary>
    public string Checksum { get; set; } = "";
}

/// <summary>
/// Serves the Admin and Client self-update: the manifest of a deploy folder, the files it lists
/// and the Base64 chunks they are sent in. Checksums are cached in a JSON file and recomputed only
/// for files whose size or write time changed.
/// </summary>
public class UpdateService
{
    /// <summary>
    /// 393,216 raw bytes per chunk, exactly 512 KB once Base64-encoded, like the other chunked
    /// transfers.
    /// </summary>
    private const int ChunkSize = 393_216;

    private readonly string _checksumFile;
    private readonly object _lock = new();
    // Full path → [length, last write ticks (UTC), checksum].
    private Dictionary<string, string[]>? _cache;

    public UpdateService(string checksumFile)
    {
        _checksumFile = checksumFile;
    }

    /// <summary>Every file under the folder with its checksum; empty when the folder is missing.</summary>
    public List<UpdateManifestEntry> GetManifest(string folder)
    {
        var list = new List<UpdateManifestEntry>();
        if (!Directory.Exists(folder)) return list;

        lock (_lock)
        {
            _cache ??= LoadCache();
            bool changed = false;
            foreach (var path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                var info = new FileInfo(path);
                string len = info.Length.ToString();
                string ticks = info.LastWriteTimeUtc.Ticks.ToString();
                string checksum;
                if (_cache.TryGetValue(path, out var c) && c.Length == 3 && c[0] == len && c[1] == ticks)
                    checksum = c[2];
                else
                {
                    checksum = ComputeChecksum(path);
                    _cache[path] = new[] { len, ticks, checksum };
                    changed = true;
                }
                list.Add(new UpdateManifestEntry
                {
                    RelPath = Path.GetRelativePath(folder, path).Replace(Path.DirectorySeparatorChar, '/'),
                    Checksum = checksum
                });
            }
            if (changed) SaveCache();
        }
        return list;
    }

    /// <summary>
    /// True when the folder exists and holds the program of the given app type
    /// ("admin" → Rennetor.Admin.exe, otherwise Rennetor.Client.exe).
    /// </summary>
    public bool ValidateDeployFolder(string folder, string appType, out string error)
    {
        string exe = appType == "admin" ? "Rennetor.Admin.exe" : "Rennetor.Client.exe";
        if (!Directory.Exists(folder)) { error = $"Update folder not found: {folder}"; return false; }
        if (!File.Exists(Path.Combine(folder, exe))) { error = $"{exe} not found in {folder}"; return false; }
        error = "";
        return true;
    }

    /// <summary>
    /// Reads a file named by a manifest path; a path that leads outside the folder is refused.
    /// </summary>
    public byte[] ReadFileSafe(string folder, string relPath)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, relPath.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException($"Path outside the update folder: {relPath}");
        return File.ReadAllBytes(full);
    }

    /// <summary>Number of chunks for a length; an empty file still goes as one empty chunk.</summary>
    public static int TotalChunks(int length) => Math.Max(1, (length + ChunkSize - 1) / ChunkSize);

    /// <summary>Chunk number index of the bytes, Base64-encoded.</summary>
    public static string GetChunkData(byte[] bytes, int index)
    {
        int offset = index * ChunkSize;
        return Convert.ToBase64String(bytes, offset, Math.Min(ChunkSize, bytes.Length - offset));
    }

    private static string ComputeChecksum(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    private Dictionary<string, string[]> LoadCache()
    {
        try
        {
            if (File.Exists(_checksumFile))
                return JsonConvert.DeserializeObject<Dictionary<string, string[]>>(File.ReadAllText(_checksumFile)) ?? new();
        }
        catch { }
        return new();
    }

    private void SaveCache()
    {
        try { File.WriteAllText(_checksumFile, JsonConvert.SerializeObject(_cache)); }
        catch { }
    }
}
