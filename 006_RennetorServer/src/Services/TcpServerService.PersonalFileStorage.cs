/*
 * Serves app images and stores each member's personal files on the server. App images are found by
 * id in the AppImages data folder, hashed with SHA-256 and sent whole as base64 in one message.
 * Personal files are kept as one .puf file per member and config under a configurable base
 * directory. An upload is a begin message followed by chunk messages; they are written to a .part
 * file tracked in the client's PufUploadStreams, then checked and renamed. Downloads send a begin
 * message and then chunks, and clients with no active member get a per-config guest-default zip
 * that BuildGuestDefaultCache must have built beforehand.
 */
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    // ── AppImage server handler ─────────────────────────────────────────────

    private async Task HandleGetAppImage(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            var req = JsonConvert.DeserializeObject<dynamic>(msg.Payload!);
            int appId = (int)req!.AppId;
            // A missing or null Sidebar flag means the main image is wanted.
            bool sidebar = req.Sidebar != null && (bool)req.Sidebar;

            string imageDir = Path.Combine(Shared.Helpers.AppPaths.ServerData, "AppImages");
            // For appId 7 the sidebar pattern matches "7_sidebar.png", and the plain pattern "7.*"
            // matches "7.png" but not the sidebar file.
            string pattern = sidebar ? $"{appId}_sidebar.*" : $"{appId}.*";
            var files = Directory.GetFiles(imageDir, pattern);
            // A missing image gets no reply at all; a missing folder throws, and the empty catch
            // also sends nothing.
            if (files.Length == 0) return;

            string filePath = files[0];
            string ext = Path.GetExtension(filePath);
            byte[] bytes = await File.ReadAllBytesAsync(filePath);

            // The checksum is lowercase hex of the SHA-256 hash, so the client can check the
            // decoded bytes.
            string checksum = "";
            using (var sha = System.Security.Cryptography.SHA256.Create())
                checksum = Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();

            var payload = new
            {
                AppId = appId,
                Sidebar = sidebar,
                Extension = ext,
                Checksum = checksum,
                Data = Convert.ToBase64String(bytes)
            };
            await SendTo(client, NetworkMessage.Create(MessageType.AppImageData, payload));
        }
        catch { }
    }

    // ── Personal Files (server) ─────────────────────────────────────────────

    private string GetPufBaseDir() =>
        _db.GetSetting("PersonalFilesDirectory",
            Path.Combine(Shared.Helpers.AppPaths.ServerData, "UserFiles"));

    /// <summary>
    /// Replaces slashes, colons, quotes and other reserved characters with underscores, so "a/b"
    /// becomes "a_b"; null becomes an empty string.
    /// </summary>
    private static string SanitizeForPath(string s) => Regex.Replace(s ?? "", @"[\\/:*?""'<>|]", "_");

    /// <summary>
    /// A member's files live in base/username, and each config is one file, for example
    /// base/alice/Settings.puf.
    /// </summary>
    private string GetPufUserDir(string username) => Path.Combine(GetPufBaseDir(), SanitizeForPath(username));
    private string GetPufFilePath(string username, string configName) =>
        Path.Combine(GetPufUserDir(username), SanitizeForPath(configName) + ".puf");

    /// <summary>Guest-default cache: a ZIP of the guest folder, one per config, never per member.</summary>
    private string GetGuestDefaultDir() => Path.Combine(GetPufBaseDir(), "_GuestDefaults");
    /// <summary>
    /// Guest caches are keyed by the config's numeric id, not its name.
    /// </summary>
    private string GetGuestDefaultCachePath(int configId) =>
        Path.Combine(GetGuestDefaultDir(), configId.ToString() + ".puf");

    /// <summary>
    /// (Re)build the guest-default zip from the config's guest folder. Returns false when the config
    /// has no guest default (a non-default type, or an empty/missing folder).
    /// </summary>
    public bool BuildGuestDefaultCache(PersonalFileConfig cfg)
    {
        string cachePath = GetGuestDefaultCachePath(cfg.Id);
        try
        {
            // Only configs whose type is the default PersonalFileType value can have a guest
            // default, and only when the folder has at least one file in any subfolder.
            bool hasFiles = cfg.Type == default(PersonalFileType)
                && !string.IsNullOrWhiteSpace(cfg.GuestDefaultPath)
                && Directory.Exists(cfg.GuestDefaultPath)
                && Directory.EnumerateFiles(cfg.GuestDefaultPath, "*", SearchOption.AllDirectories).Any();

            if (!hasFiles)
            {
                // Removes a stale cache so guests get an empty start instead of old contents.
                try { if (File.Exists(cachePath)) File.Delete(cachePath); } catch { }
                return false;
            }

            Directory.CreateDirectory(GetGuestDefaultDir());
            // The zip is built under a .part name and then moved, so readers see either the old
            // cache or the complete new one.
            var tmp = cachePath + ".part";
            // CreateFromDirectory throws if its target exists, so a leftover .part from an earlier
            // failed build is removed first.
            if (File.Exists(tmp)) File.Delete(tmp);
            System.IO.Compression.ZipFile.CreateFromDirectory(cfg.GuestDefaultPath, tmp);
            File.Move(tmp, cachePath, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    public void DeleteGuestDefaultCache(int configId)
    {
        try { var p = GetGuestDefaultCachePath(configId); if (File.Exists(p)) File.Delete(p); } catch { }
    }

    /// <summary>Delete every member's <b>PersonalFile</b> copy of a config (when the config is deleted).</summary>
    public int DeletePersonalFileStorage(string configName)
    {
        // Counts the copies actually deleted; it returns 0 if the base directory is missing or
        // listing it fails.
        int removed = 0;
        try
        {
            var baseDir = GetPufBaseDir();
            if (!Directory.Exists(baseDir)) return 0;
            // Copies are matched by the sanitized config name in every member subdirectory.
            var fileName = SanitizeForPath(configName) + ".puf";
            foreach (var dir in Directory.GetDirectories(baseDir))
            {
                var path = Path.Combine(dir, fileName);
                if (File.Exists(path))
                {
                    try { File.Delete(path); removed++; } catch { }
                }
            }
        }
        catch { }
        return removed;
    }

    private Task HandlePersonalFileUploadBegin(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            dynamic? b = JsonConvert.DeserializeObject<dynamic>(msg.Payload!);
            string configName = (string)b!.ConfigName;
            // Uploads need an active member; guest clients are ignored.
            string username = client.ActiveMemberUsername ?? "";
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(configName))
                return Task.CompletedTask;

            Directory.CreateDirectory(GetPufUserDir(username));
            var tmp = GetPufFilePath(username, configName) + ".part";
            // A second begin for the same config closes the earlier stream; FileMode.Create then
            // truncates the same .part file.
            if (client.PufUploadStreams.TryGetValue(configName, out var prev))
            {
                try { prev.FileStream.Dispose(); } catch { }
            }
            var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
            // The tuple's RelativePath field holds the full path of the .part file, which the
            // chunk handler reads and renames.
            client.PufUploadStreams[configName] = (fs, tmp);
        }
        catch { }
        return Task.CompletedTask;
    }

    private async Task HandlePersonalFileUploadChunk(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            var c = msg.GetPayload<PersonalFileChunk>();
            // Chunks that arrive without a prior begin are dropped silently.
            if (!client.PufUploadStreams.TryGetValue(c.ConfigName, out var up)) return;

            var data = Convert.FromBase64String(c.Data);
            // Data is appended in arrival order, and ChunkIndex does not set the position, so
            // chunks must come in order.
            up.FileStream.Write(data, 0, data.Length);
            // Only the last chunk finishes the upload: with TotalChunks 3, indices 0 and 1 return
            // here and index 2 goes on.
            if (c.ChunkIndex < c.TotalChunks - 1) return;

            // The stream was opened with FileShare.None, so it is closed before the file is read
            // for hashing and moved.
            up.FileStream.Flush();
            up.FileStream.Dispose();
            client.PufUploadStreams.Remove(c.ConfigName);

            bool ok = true;
            // An empty checksum skips verification and the file is accepted.
            if (!string.IsNullOrEmpty(c.Checksum))
            {
                string actual;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var fsRead = File.OpenRead(up.RelativePath))
                    actual = Convert.ToHexString(sha.ComputeHash(fsRead)).ToLowerInvariant();
                // The comparison is case-sensitive against lowercase hex, so the client must send
                // lowercase.
                ok = actual == c.Checksum;
            }

            // Dropping the ".part" suffix gives the final .puf path.
            var finalPath = up.RelativePath[..^".part".Length];
            if (ok)
            {
                // Replaces the member's previous copy of this config.
                File.Move(up.RelativePath, finalPath, overwrite: true);
                Log($"Personal Files: '{c.ConfigName}' received for {client.ActiveMemberUsername}");
            }
            else { try { File.Delete(up.RelativePath); } catch { } }

            await SendTo(client, NetworkMessage.Create(MessageType.PersonalFileUploadComplete,
                new { ConfigName = c.ConfigName, Ok = ok, ErrorMessage = ok ? "" : "Checksum mismatch" }));
        }
        catch (Exception ex)
        {
            // The payload is parsed again because c is out of scope here; if that parsing fails
            // too, no reply is sent.
            try
            {
                var c = msg.GetPayload<PersonalFileChunk>();
                await SendTo(client, NetworkMessage.Create(MessageType.PersonalFileUploadComplete,
                    new { ConfigName = c.ConfigName, Ok = false, ErrorMessage = ex.Message }));
            }
            catch { }
        }
    }

    private async Task HandlePersonalFileDownloadRequest(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            dynamic? b = JsonConvert.DeserializeObject<dynamic>(msg.Payload!);
            string configName = (string)b!.ConfigName;
            // A blank config name gets no reply.
            if (string.IsNullOrWhiteSpace(configName)) return;

            string username = client.ActiveMemberUsername ?? "";
            // Guest PC: serve the generated guest-default zip from cache — one zip for every guest.
            if (string.IsNullOrWhiteSpace(username))
            {
                await ServeGuestDefaultAsync(client, configName);
                return;
            }

            var path = GetPufFilePath(username, configName);
            if (!File.Exists(path))
            {
                // No copy yet: answer with an empty start.
                await SendTo(client, NetworkMessage.Create(MessageType.PersonalFileDownloadBegin,
                    new { ConfigName = configName, FileSize = 0L, Checksum = "" }));
                return;
            }
            // The whole file is loaded into memory and sent in chunks.
            var bytes = await File.ReadAllBytesAsync(path);
            await SendPufBytesAsync(client, configName, bytes);
        }
        catch { }
    }

    /// <summary>Serve the guest-default zip that already exists in the cache; it is not
    /// generated at request time.</summary>
    private async Task ServeGuestDefaultAsync(ConnectedClient client, string configName)
    {
        // Looks up the config by name among active configs only, so an inactive config answers as
        // empty.
        var cfg = _db.GetPersonalFileConfigs()
            .FirstOrDefault(c => c.IsActive && c.Name == configName);

        byte[]? bytes = null;
        if (cfg != null)
        {
            var cache = GetGuestDefaultCachePath(cfg.Id);
            if (File.Exists(cache))
            {
                try { bytes = await File.ReadAllBytesAsync(cache); } catch { bytes = null; }
            }
        }
        // A missing, unreadable or empty cache is answered like a missing file: a begin message
        // with size 0 and no chunks.
        if (bytes == null || bytes.Length == 0)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.PersonalFileDownloadBegin,
                new { ConfigName = configName, FileSize = 0L, Checksum = "" }));   // none / not cached
            return;
        }
        await SendPufBytesAsync(client, configName, bytes);
    }

    private async Task SendPufBytesAsync(ConnectedClient client, string configName, byte[] bytes)
    {
        string checksum;
        using (var sha = System.Security.Cryptography.SHA256.Create())
            checksum = Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();

        // The begin message carries the size and checksum ahead of the chunks, so the client can
        // prepare and verify the result.
        await SendTo(client, NetworkMessage.Create(MessageType.PersonalFileDownloadBegin,
            new { ConfigName = configName, FileSize = bytes.LongLength, Checksum = checksum }));

        // Chunk count and slicing come from UpdateService, and every chunk repeats the checksum
        // and total size.
        int total = UpdateService.TotalChunks(bytes.Length);
        for (int i = 0; i < total; i++)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.PersonalFileDownloadChunk, new PersonalFileChunk
            {
                ConfigName = configName, ChunkIndex = i, TotalChunks = total, TotalSize = bytes.Length,
                Checksum = checksum, Data = UpdateService.GetChunkData(bytes, i)
            }));
        }
    }
}
