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
using Rennetor.Shared.Network;

namespace Rennetor.Admin.Services
{
    /// <summary>
    /// The PC's file system, reached through FileTransferOp envelopes: on the direct link once the
    /// window has one, through the server relay until then. Replies are matched to their request
    /// by RequestId; a batch (Get, or a send) keeps one RequestId, its BatchId, for all its
    /// messages. The AdminService constructor is in RemoteFileTransferSide.Admin.cs.
    /// </summary>
    public partial class RemoteFileTransferSide : IFileTransferSide, IDisposable
    {
        /// <summary>How long a single request waits for the PC's reply.</summary>
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(30);

        private readonly Func<FileTransferEnvelope, Task> _relaySend;
        private readonly ConcurrentDictionary<string, Action<FileTransferEnvelope>> _handlers = new();
        private readonly SemaphoreSlim _directLock = new(1, 1);
        private Action? _detach;

        /// <summary>Set by the window once the direct handshake is accepted; null means relay.</summary>
        public Stream? DirectStream { get; set; }

        /// <summary>Relay requests go out through relaySend (AdminService.SendFileTransferRequestAsync).</summary>
        public RemoteFileTransferSide(Func<FileTransferEnvelope, Task> relaySend) => _relaySend = relaySend;

        /// <summary>A reply from the PC, from the direct link or the relay.</summary>
        public void HandleDirectResponse(FileTransferEnvelope? env)
        {
            if (env != null && _handlers.TryGetValue(env.RequestId, out var handler))
                handler(env);
        }

        public void Dispose()
        {
            _detach?.Invoke();
            _detach = null;
            _handlers.Clear();
        }

        // ── Browsing and single operations ───────────────────────────────

        public async Task<FileTransferListDrivesResult> ListDrivesAsync()
        {
            try { return await RequestAsync<FileTransferListDrivesResult>(FileTransferOp.ListDrives, new { }); }
            catch (Exception ex) { return new FileTransferListDrivesResult { Error = ex.Message }; }
        }

        public async Task<FileTransferListDirResult> ListDirAsync(string path)
        {
            try { return await RequestAsync<FileTransferListDirResult>(FileTransferOp.ListDir, new FileTransferListDirRequest { Path = path }); }
            catch (Exception ex) { return new FileTransferListDirResult { Path = path, Error = ex.Message }; }
        }

        public Task<bool> CreateFolderAsync(string parentPath, string name) =>
            OpAsync(FileTransferOp.Mkdir, new FileTransferMkdirRequest { ParentPath = parentPath, Name = name });

        public Task<bool> RenameAsync(string path, string newName) =>
            OpAsync(FileTransferOp.Rename, new FileTransferRenameRequest { Path = path, NewName = newName });

        public Task<bool> DeleteAsync(IEnumerable<string> paths) =>
            OpAsync(FileTransferOp.Delete, new FileTransferDeleteRequest { Paths = paths.ToList() });

        private async Task<bool> OpAsync(string op, object request)
        {
            try { return (await RequestAsync<FileTransferOpResult>(op, request)).Success; }
            catch { return false; }
        }

        private async Task<T> RequestAsync<T>(string op, object request)
        {
            string id = Guid.NewGuid().ToString("N");
            var reply = new TaskCompletionSource<FileTransferEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
            _handlers[id] = env => reply.TrySetResult(env);
            try
            {
                await SendAsync(id, op, request);
                var env = await reply.Task.WaitAsync(ReplyTimeout);
                return JsonConvert.DeserializeObject<T>(env.Payload)!;
            }
            finally { _handlers.TryRemove(id, out _); }
        }

        // ── Send: this machine → PC ──────────────────────────────────────

        /// <summary>
        /// Sends each file as FileBegin, FileChunk… and FileComplete, waits for the PC's own
        /// FileComplete (its verdict after the checksum), and ends with BatchComplete; the PC's
        /// BatchComplete is the result.
        /// </summary>
        public async Task<FileTransferBatchComplete> SendBatchAsync(
            IList<(string FullPath, string RelPath, long Size)> files, string remoteDir,
            Action<BatchProgress> onProgress, CancellationToken token)
        {
            string batchId = Guid.NewGuid().ToString("N");
            var batchDone = new TaskCompletionSource<FileTransferBatchComplete>(TaskCreationOptions.RunContinuationsAsynchronously);
            TaskCompletionSource<FileTransferFileComplete>? fileDone = null;
            _handlers[batchId] = env =>
            {
                if (env.Op == FileTransferOp.FileComplete)
                    fileDone?.TrySetResult(JsonConvert.DeserializeObject<FileTransferFileComplete>(env.Payload)!);
                else if (env.Op == FileTransferOp.BatchComplete)
                    batchDone.TrySetResult(JsonConvert.DeserializeObject<FileTransferBatchComplete>(env.Payload)!);
            };

            var progress = new BatchProgress { TotalBytes = files.Sum(f => f.Size) };
            try
            {
                var buffer = new byte[FileTransferConstants.ChunkSize];
                foreach (var (fullPath, relPath, _) in files)
                {
                    token.ThrowIfCancellationRequested();
                    string fileId = Guid.NewGuid().ToString("N");
                    string error = "";
                    var done = new TaskCompletionSource<FileTransferFileComplete>(TaskCreationOptions.RunContinuationsAsynchronously);
                    fileDone = done;
                    progress.CurrentFile = relPath;
                    onProgress(progress);
                    try
                    {
                        using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        string checksum = Convert.ToHexString(await SHA256.HashDataAsync(fs, token)).ToLowerInvariant();
                        fs.Position = 0;
                        long size = fs.Length;
                        int totalChunks = (int)((size + buffer.Length - 1) / buffer.Length);
                        await SendAsync(batchId, FileTransferOp.FileBegin, new FileTransferFileBegin
                        {
                            BatchId = batchId, FileId = fileId, RelPath = relPath, TotalSize = size,
                            Checksum = checksum, BaseDir = remoteDir
                        });
                        for (int index = 0; ; index++)
                        {
                            int n = await fs.ReadAtLeastAsync(buffer, buffer.Length, false, token);
                            if (n == 0) break;
                            await SendAsync(batchId, FileTransferOp.FileChunk, new FileTransferFileChunk
                            {
                                BatchId = batchId, FileId = fileId, ChunkIndex = index, TotalChunks = totalChunks,
                                Data = Convert.ToBase64String(buffer, 0, n)
                            });
                            progress.BytesDone += n;
                            onProgress(progress);
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { error = ex.Message; }

                    await SendAsync(batchId, FileTransferOp.FileComplete, new FileTransferFileComplete
                    {
                        BatchId = batchId, FileId = fileId, RelPath = relPath, Success = error.Length == 0, Error = error
                    });
                    await done.Task.WaitAsync(token);
                }

                await SendAsync(batchId, FileTransferOp.BatchComplete, new FileTransferBatchComplete { BatchId = batchId, TotalFiles = files.Count });
                return await batchDone.Task.WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                // The PC drops the partly written files of the batch.
                _ = SendAsync(batchId, FileTransferOp.Cancel, new FileTransferCancel { BatchId = batchId });
                throw;
            }
            finally { _handlers.TryRemove(batchId, out _); }
        }

        // ── Receive: PC → this machine ───────────────────────────────────

        private sealed class Incoming
        {
            public string Path = "";
            public string RelPath = "";
            public string Checksum = "";
            public string Error = "";
            public FileStream? Stream;
            public IncrementalHash Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        }

        /// <summary>
        /// Asks the PC for the paths (Get) and rebuilds what it streams back under localDir: each
        /// file's chunks are written as they come and its checksum checked at its FileComplete. The
        /// PC's BatchComplete is the result, less the files that could not be written here.
        /// </summary>
        public async Task<FileTransferBatchComplete> ReceiveAsync(
            List<string> paths, bool recursive, string localDir,
            Action<BatchProgress> onProgress, CancellationToken token)
        {
            string batchId = Guid.NewGuid().ToString("N");
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(localDir)) + Path.DirectorySeparatorChar;
            var files = new Dictionary<string, Incoming>();
            var localErrors = new List<string>();
            var progress = new BatchProgress();
            var batchDone = new TaskCompletionSource<FileTransferBatchComplete>(TaskCreationOptions.RunContinuationsAsynchronously);

            _handlers[batchId] = env =>
            {
                // Progress is reported outside the lock: the window waits for its UI thread there.
                bool moved = false;
                lock (files)
                {
                    switch (env.Op)
                    {
                        case FileTransferOp.FileBegin:
                        {
                            var begin = JsonConvert.DeserializeObject<FileTransferFileBegin>(env.Payload)!;
                            var file = new Incoming { RelPath = begin.RelPath, Checksum = begin.Checksum };
                            try
                            {
                                file.Path = Path.GetFullPath(Path.Combine(root, begin.RelPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)));
                                // Only paths inside the destination folder are written.
                                if (!file.Path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                                    throw new IOException("Path outside the destination folder.");
                                Directory.CreateDirectory(Path.GetDirectoryName(file.Path)!);
                                file.Stream = new FileStream(file.Path, FileMode.Create, FileAccess.Write, FileShare.None);
                            }
                            catch (Exception ex) { file.Error = ex.Message; }
                            files[begin.FileId] = file;
                            progress.CurrentFile = begin.RelPath;
                            progress.TotalBytes += begin.TotalSize;
                            moved = true;
                            break;
                        }
                        case FileTransferOp.FileChunk:
                        {
                            var chunk = JsonConvert.DeserializeObject<FileTransferFileChunk>(env.Payload)!;
                            if (!files.TryGetValue(chunk.FileId, out var file)) break;
                            var data = Convert.FromBase64String(chunk.Data);
                            try
                            {
                                if (file.Stream != null)
                                {
                                    file.Stream.Write(data, 0, data.Length);
                                    file.Hash.AppendData(data);
                                }
                            }
                            catch (Exception ex) { file.Error = ex.Message; }
                            progress.BytesDone += data.Length;
                            moved = true;
                            break;
                        }
                        case FileTransferOp.FileComplete:
                        {
                            var complete = JsonConvert.DeserializeObject<FileTransferFileComplete>(env.Payload)!;
                            if (!files.Remove(complete.FileId, out var file)) break;
                            file.Stream?.Dispose();
                            if (complete.Success && file.Error.Length == 0 && file.Checksum.Length > 0 &&
                                !string.Equals(Convert.ToHexString(file.Hash.GetHashAndReset()), file.Checksum, StringComparison.OrdinalIgnoreCase))
                                file.Error = "Checksum mismatch.";
                            // The PC's own failures are in its BatchComplete; only this side's are added.
                            if (complete.Success && file.Error.Length > 0)
                                localErrors.Add($"{file.RelPath}: {file.Error}");
                            if ((!complete.Success || file.Error.Length > 0) && file.Stream != null)
                                try { File.Delete(file.Path); } catch { }
                            break;
                        }
                        case FileTransferOp.BatchComplete:
                        {
                            var result = JsonConvert.DeserializeObject<FileTransferBatchComplete>(env.Payload)!;
                            result.Succeeded -= localErrors.Count;
                            result.Failed += localErrors.Count;
                            result.Errors.AddRange(localErrors);
                            batchDone.TrySetResult(result);
                            break;
                        }
                    }
                }
                if (moved) onProgress(progress);
            };

            try
            {
                await SendAsync(batchId, FileTransferOp.Get, new FileTransferGetRequest { Paths = paths, Recursive = recursive });
                return await batchDone.Task.WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                _ = SendAsync(batchId, FileTransferOp.Cancel, new FileTransferCancel { BatchId = batchId });
                throw;
            }
            finally
            {
                _handlers.TryRemove(batchId, out _);
                // Files still open when the batch ends (cancelled, or cut off) are partial.
                lock (files)
                {
                    foreach (var file in files.Values.Where(f => f.Stream != null))
                    {
                        file.Stream!.Dispose();
                        try { File.Delete(file.Path); } catch { }
                    }
                    files.Clear();
                }
            }
        }

        // ── Wire ─────────────────────────────────────────────────────────

        private Task SendAsync(string requestId, string op, object payload) =>
            SendAsync(new FileTransferEnvelope { RequestId = requestId, Op = op, Payload = JsonConvert.SerializeObject(payload) });

        /// <summary>
        /// On the direct link the envelope goes as a FileTransferRequest message, the same the
        /// server relays to the PC; writes are one at a time.
        /// </summary>
        private async Task SendAsync(FileTransferEnvelope env)
        {
            var direct = DirectStream;
            if (direct == null)
            {
                await _relaySend(env);
                return;
            }
            await _directLock.WaitAsync();
            try { await NetworkHelper.SendMessageAsync(direct, NetworkMessage.Create(MessageType.FileTransferRequest, env)); }
            finally { _directLock.Release(); }
        }
    }
}
