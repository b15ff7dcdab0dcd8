using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Rennetor.Shared.Models;

namespace Rennetor.Client.Services;

/// <summary>
/// The kiosk's side of the Admin's file manager for one session (relay or direct): answers each
/// FileTransferOp request with an envelope of the same RequestId through the session's reply
/// function. Single operations get one reply with the same Op; Get streams FileBegin, FileChunk…,
/// FileComplete per file and a BatchComplete; a send from the Admin is written as it comes, each
/// file answered by a FileComplete after its checksum and the batch by a BatchComplete.
/// </summary>
public class FileTransferAgent : IDisposable
{
    private readonly Func<FileTransferEnvelope, Task> _reply;
    private readonly object _lock = new();
    /// <summary>Files being received, by FileId.</summary>
    private readonly Dictionary<string, Upload> _uploads = new();
    /// <summary>The kiosk's tally of each batch being received, by BatchId.</summary>
    private readonly Dictionary<string, FileTransferBatchComplete> _received = new();
    /// <summary>Get batches being sent, by BatchId (their RequestId).</summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _sending = new();

    private sealed class Upload
    {
        public string BatchId = "";
        public string Path = "";
        public string RelPath = "";
        public string Checksum = "";
        public string Error = "";
        public FileStream? Stream;
        public IncrementalHash Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    }

    public FileTransferAgent(Func<FileTransferEnvelope, Task> reply) => _reply = reply;

    /// <summary>
    /// The chunks of a send are written before the first await, so a caller that does not await
    /// still keeps them in the order they arrived.
    /// </summary>
    public Task HandleAsync(FileTransferEnvelope request)
    {
        switch (request.Op)
        {
            case FileTransferOp.ListDrives:
                return Reply(request, request.Op, ListDrives());
            case FileTransferOp.ListDir:
                return Reply(request, request.Op, ListDir(Read<FileTransferListDirRequest>(request).Path));
            case FileTransferOp.Mkdir:
            {
                var r = Read<FileTransferMkdirRequest>(request);
                return Reply(request, request.Op, Try(() => Directory.CreateDirectory(Path.Combine(r.ParentPath, r.Name))));
            }
            case FileTransferOp.Rename:
            {
                var r = Read<FileTransferRenameRequest>(request);
                return Reply(request, request.Op, Try(() =>
                {
                    string target = Path.Combine(Path.GetDirectoryName(r.Path) ?? "", r.NewName);
                    if (Directory.Exists(r.Path)) Directory.Move(r.Path, target);
                    else File.Move(r.Path, target);
                }));
            }
            case FileTransferOp.Delete:
                return Reply(request, request.Op, Delete(Read<FileTransferDeleteRequest>(request).Paths));
            case FileTransferOp.Get:
            {
                var cts = new CancellationTokenSource();
                _sending[request.RequestId] = cts;
                var get = Read<FileTransferGetRequest>(request);
                _ = Task.Run(() => SendFilesAsync(request.RequestId, get, cts.Token));
                return Task.CompletedTask;
            }
            case FileTransferOp.FileBegin:
                BeginUpload(Read<FileTransferFileBegin>(request));
                return Task.CompletedTask;
            case FileTransferOp.FileChunk:
                WriteChunk(Read<FileTransferFileChunk>(request));
                return Task.CompletedTask;
            case FileTransferOp.FileComplete:
                return EndUpload(request, Read<FileTransferFileComplete>(request));
            case FileTransferOp.BatchComplete:
                return EndBatch(request, Read<FileTransferBatchComplete>(request));
            case FileTransferOp.Cancel:
                Cancel(Read<FileTransferCancel>(request).BatchId);
                return Task.CompletedTask;
        }
        return Task.CompletedTask;
    }

    /// <summary>Stops the batches being sent and drops the files half received.</summary>
    public void Dispose()
    {
        foreach (var id in _sending.Keys.ToList()) Cancel(id);
        lock (_lock)
            foreach (var batchId in _uploads.Values.Select(u => u.BatchId).Distinct().ToList())
                Cancel(batchId);
    }

    // ── Browsing and single operations ───────────────────────────────

    private static FileTransferListDrivesResult ListDrives()
    {
        var result = new FileTransferListDrivesResult();
        try
        {
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
                result.Drives.Add(new FileTransferDrive
                {
                    Name = d.Name, Label = d.VolumeLabel, TotalBytes = d.TotalSize, FreeBytes = d.AvailableFreeSpace
                });
        }
        catch (Exception ex) { result.Error = ex.Message; }
        return result;
    }

    private static FileTransferListDirResult ListDir(string path)
    {
        var result = new FileTransferListDirResult { Path = path };
        try
        {
            var dir = new DirectoryInfo(path);
            foreach (var d in dir.EnumerateDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                result.Entries.Add(new FileTransferEntry { Name = d.Name, IsDirectory = true, Modified = d.LastWriteTime });
            foreach (var f in dir.EnumerateFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                result.Entries.Add(new FileTransferEntry { Name = f.Name, Size = f.Length, Modified = f.LastWriteTime });
        }
        catch (Exception ex) { result.Entries.Clear(); result.Error = ex.Message; }
        return result;
    }

    private static FileTransferOpResult Delete(List<string> paths)
    {
        var errors = new List<string>();
        foreach (var path in paths)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else if (File.Exists(path)) File.Delete(path);
                else errors.Add($"{path}: not found");
            }
            catch (Exception ex) { errors.Add($"{path}: {ex.Message}"); }
        }
        return new FileTransferOpResult { Success = errors.Count == 0, Error = string.Join("; ", errors) };
    }

    private static FileTransferOpResult Try(Action action)
    {
        try { action(); return new FileTransferOpResult { Success = true }; }
        catch (Exception ex) { return new FileTransferOpResult { Error = ex.Message }; }
    }

    // ── Get: kiosk → Admin ───────────────────────────────────────────

    /// <summary>
    /// A file is relative to its selected item's folder, so a folder keeps its name; a folder
    /// gives its subfolders' files only when Recursive. A path that is neither is skipped.
    /// </summary>
    private static IEnumerable<(string FullPath, string RelPath)> Enumerate(FileTransferGetRequest get)
    {
        foreach (var path in get.Paths)
        {
            if (File.Exists(path))
            {
                yield return (path, Path.GetFileName(path));
            }
            else if (Directory.Exists(path))
            {
                string root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)) ?? path;
                var option = get.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                foreach (var file in Directory.EnumerateFiles(path, "*", option))
                    yield return (file, Path.GetRelativePath(root, file));
            }
        }
    }

    private async Task SendFilesAsync(string batchId, FileTransferGetRequest get, CancellationToken ct)
    {
        try
        {
            var batch = new FileTransferBatchComplete { BatchId = batchId };
            var buffer = new byte[FileTransferConstants.ChunkSize];
            foreach (var (fullPath, relPath) in Enumerate(get))
            {
                ct.ThrowIfCancellationRequested();
                batch.TotalFiles++;
                string fileId = Guid.NewGuid().ToString("N");
                string error = "";
                try
                {
                    using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    string checksum = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
                    fs.Position = 0;
                    long size = fs.Length;
                    int totalChunks = (int)((size + buffer.Length - 1) / buffer.Length);
                    await Reply(batchId, FileTransferOp.FileBegin, new FileTransferFileBegin
                    {
                        BatchId = batchId, FileId = fileId, RelPath = relPath, TotalSize = size, Checksum = checksum
                    });
                    for (int index = 0; ; index++)
                    {
                        int n = await fs.ReadAtLeastAsync(buffer, buffer.Length, false, ct);
                        if (n == 0) break;
                        await Reply(batchId, FileTransferOp.FileChunk, new FileTransferFileChunk
                        {
                            BatchId = batchId, FileId = fileId, ChunkIndex = index, TotalChunks = totalChunks,
                            Data = Convert.ToBase64String(buffer, 0, n)
                        });
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { error = ex.Message; }

                if (error.Length == 0) batch.Succeeded++;
                else { batch.Failed++; batch.Errors.Add($"{relPath}: {error}"); }
                await Reply(batchId, FileTransferOp.FileComplete, new FileTransferFileComplete
                {
                    BatchId = batchId, FileId = fileId, RelPath = relPath, Success = error.Length == 0, Error = error
                });
            }
            await Reply(batchId, FileTransferOp.BatchComplete, batch);
        }
        catch (Exception) { }
        finally
        {
            if (_sending.TryRemove(batchId, out var cts)) cts.Dispose();
        }
    }

    // ── Send: Admin → kiosk ──────────────────────────────────────────

    private void BeginUpload(FileTransferFileBegin begin)
    {
        var upload = new Upload { BatchId = begin.BatchId, RelPath = begin.RelPath, Checksum = begin.Checksum };
        try
        {
            upload.Path = Path.GetFullPath(Path.Combine(begin.BaseDir,
                begin.RelPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)));
            Directory.CreateDirectory(Path.GetDirectoryName(upload.Path)!);
            upload.Stream = new FileStream(upload.Path, FileMode.Create, FileAccess.Write, FileShare.None);
        }
        catch (Exception ex) { upload.Error = ex.Message; }
        lock (_lock)
        {
            _uploads[begin.FileId] = upload;
            if (!_received.ContainsKey(begin.BatchId))
                _received[begin.BatchId] = new FileTransferBatchComplete { BatchId = begin.BatchId };
        }
    }

    private void WriteChunk(FileTransferFileChunk chunk)
    {
        lock (_lock)
        {
            if (!_uploads.TryGetValue(chunk.FileId, out var upload) || upload.Stream == null) return;
            try
            {
                var data = Convert.FromBase64String(chunk.Data);
                upload.Stream.Write(data, 0, data.Length);
                upload.Hash.AppendData(data);
            }
            catch (Exception ex) { upload.Error = ex.Message; }
        }
    }

    /// <summary>
    /// The Admin's FileComplete closes the file: kept when the Admin read it whole and the
    /// checksum matches, deleted otherwise; the verdict goes back as this side's FileComplete.
    /// </summary>
    private Task EndUpload(FileTransferEnvelope request, FileTransferFileComplete sent)
    {
        string error;
        lock (_lock)
        {
            if (!_uploads.Remove(sent.FileId, out var upload))
                upload = new Upload { BatchId = sent.BatchId, RelPath = sent.RelPath, Error = sent.Success ? "File not begun." : sent.Error };
            upload.Stream?.Dispose();
            error = !sent.Success ? sent.Error : upload.Error;
            if (error.Length == 0 && upload.Checksum.Length > 0 &&
                !string.Equals(Convert.ToHexString(upload.Hash.GetHashAndReset()), upload.Checksum, StringComparison.OrdinalIgnoreCase))
                error = "Checksum mismatch.";
            if (error.Length > 0 && upload.Stream != null)
                try { File.Delete(upload.Path); } catch { }
            if (!_received.TryGetValue(sent.BatchId, out var batch))
                _received[sent.BatchId] = batch = new FileTransferBatchComplete { BatchId = sent.BatchId };
            if (error.Length == 0) batch.Succeeded++;
            else batch.Errors.Add($"{sent.RelPath}: {error}");
        }
        return Reply(request, FileTransferOp.FileComplete, new FileTransferFileComplete
        {
            BatchId = sent.BatchId, FileId = sent.FileId, RelPath = sent.RelPath, Success = error.Length == 0, Error = error
        });
    }

    /// <summary>The Admin names how many files it sent; the ones not stored here count as failed.</summary>
    private Task EndBatch(FileTransferEnvelope request, FileTransferBatchComplete sent)
    {
        FileTransferBatchComplete? batch;
        lock (_lock)
        {
            if (!_received.Remove(sent.BatchId, out batch))
                batch = new FileTransferBatchComplete { BatchId = sent.BatchId };
        }
        batch.TotalFiles = sent.TotalFiles;
        batch.Failed = sent.TotalFiles - batch.Succeeded;
        return Reply(request, FileTransferOp.BatchComplete, batch);
    }

    private void Cancel(string batchId)
    {
        if (_sending.TryGetValue(batchId, out var cts))
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
        lock (_lock)
        {
            foreach (var (fileId, upload) in _uploads.Where(u => u.Value.BatchId == batchId).ToList())
            {
                _uploads.Remove(fileId);
                upload.Stream?.Dispose();
                if (upload.Stream != null)
                    try { File.Delete(upload.Path); } catch { }
            }
            _received.Remove(batchId);
        }
    }

    // ── Wire ─────────────────────────────────────────────────────────

    private static T Read<T>(FileTransferEnvelope request) where T : new()
        => JsonConvert.DeserializeObject<T>(request.Payload) ?? new T();

    private Task Reply(FileTransferEnvelope request, string op, object payload) => Reply(request.RequestId, op, payload);

    private Task Reply(string requestId, string op, object payload)
        => _reply(new FileTransferEnvelope { RequestId = requestId, Op = op, Payload = JsonConvert.SerializeObject(payload) });
}
