/*
 * Runs a two-pane window that copies, deletes, renames and creates files and folders on the admin
 * machine and on one numbered remote PC. On load it asks the service for a direct session, waits
 * for a matching port/token event, opens a TCP connection, sends the token and expects a reply
 * starting with "OK". If any step fails or times out, it tears that connection down and requests a
 * server-relayed session instead. Send and receive go through RunBatchAsync, which owns the
 * cancellation source and the busy state. Closing cancels everything, unsubscribes from the
 * service and stops the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Rennetor.Admin.Controls;
using Rennetor.Admin.Services;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Admin.Windows
{
    public partial class FileTransferWindow : Window
    {
        // Practical max: 2 GB warning before starting large transfers
        private const long WarnBytes = 2147483648L;

        private readonly AdminService _svc;
        private readonly int _pcNumber;
        private readonly string? _clientIp;
        private readonly LocalFileTransferSide _local;
        private readonly RemoteFileTransferSide _remote;

        // Direct connection state
        private TcpClient? _directTcp;
        private NetworkStream? _directStream;
        private CancellationTokenSource? _directCts;

        /// <summary>
        /// Completed by OnPortReceived once the service reports the direct endpoint for this PC; it
        /// is replaced on each ConnectAsync call.
        /// </summary>
        private TaskCompletionSource<(string ip, int port, string token)>? _portTcs;
        /// <summary>
        /// Completed by OnSessionReady when the relayed session is reported ready for this PC.
        /// </summary>
        private TaskCompletionSource<bool>? _relayReadyTcs;
        /// <summary>
        /// Non-null only while a batch runs, so the Cancel button and Cleanup do nothing when idle.
        /// </summary>
        private CancellationTokenSource? _activeCts;
        /// <summary>
        /// Set by Cleanup so ConnectAsync can stop after its awaited session stop instead of
        /// starting a relay for a closed window.
        /// </summary>
        private bool _closed;

        // Track which pane the user last interacted with for delete/rename/newfolder
        private FilePaneControl _activePane = null!;

        public int PcNumber => _pcNumber;

        public FileTransferWindow(AdminService svc, int pcNumber, string clientIp)
        {
            _local = new LocalFileTransferSide();
            InitializeComponent();
            _svc = svc;
            _pcNumber = pcNumber;
            _clientIp = clientIp;
            _remote = new RemoteFileTransferSide(svc, pcNumber);

            Title = $"File Transfer — PC-{pcNumber:D2}";

            // Subscribed in the constructor, before Loaded triggers the session request, so a fast
            // reply is not missed; Cleanup removes both handlers.
            _svc.FileTransferPortReceived += OnPortReceived;
            _svc.FileTransferSessionReadyReceived += OnSessionReady;

            LocalPane.NavigationFailed += msg => AppendLog("Local: " + msg);
            RemotePane.NavigationFailed += msg => AppendLog("Remote: " + msg);

            // Track active pane on mouse down
            LocalPane.PreviewMouseDown += (_, _) => _activePane = LocalPane;
            // PreviewMouseDown tunnels, so the pane is recorded even when a child control handles
            // the click itself.
            RemotePane.PreviewMouseDown += (_, _) => _activePane = RemotePane;
            // Defaults to the local pane until the user clicks one, so delete, rename and
            // new-folder always have a target.
            _activePane = LocalPane;

            SendBtn.Click += async (_, _) => await SendAsync();
            ReceiveBtn.Click += async (_, _) => await ReceiveAsync();
            DeleteBtn.Click += async (_, _) => await DeleteSelectedAsync();
            NewFolderBtn.Click += async (_, _) => await NewFolderAsync();
            RenameBtn.Click += async (_, _) => await RenameSelectedAsync();
            // Only signals the token of the running batch; the batch reports "Cancelled." when the
            // operation throws OperationCanceledException.
            CancelBtn.Click += (_, _) => _activeCts?.Cancel();
            CloseBtn.Click += (_, _) => Close();
            Closing += (_, _) => Cleanup();

            Loaded += async (_, _) => await ConnectAsync();
        }

        // ── Startup ──────────────────────────────────────────────────────

        private async Task ConnectAsync()
        {
            StatusText.Text = $"Trying direct connection to {_clientIp}...";
            ModeText.Text = "";
            // Created before the request is sent, so a port event that arrives before the await
            // below still completes it.
            _portTcs = new TaskCompletionSource<(string, int, string)>();

            await _svc.RequestFileTransferSessionAsync(_pcNumber, relay: false);

            // Gives the service 5 seconds to report a port; if the delay wins, the code skips
            // straight to the relay fallback.
            var winner = await Task.WhenAny(_portTcs.Task, Task.Delay(5000));
            if (winner == _portTcs.Task)
            {
                var (ip, port, token) = await _portTcs.Task;
                try
                {
                    _directTcp = new TcpClient();
                    var connectTask = _directTcp.ConnectAsync(ip, port);
                    // The connect attempt gets 3 seconds; on timeout the exception lands in the
                    // catch below and the relay path takes over.
                    var timeout = await Task.WhenAny(connectTask, Task.Delay(3000));
                    if (timeout != connectTask)
                        throw new TimeoutException("Direct connect timed out.");

                    await connectTask;
                    _directStream = _directTcp.GetStream();

                    // Send token
                    var tokenBytes = Encoding.ASCII.GetBytes(token + "\n");
                    // The token is sent as one ASCII line ending in a newline.
                    await _directStream.WriteAsync(tokenBytes, 0, tokenBytes.Length);

                    // Read OK response
                    var respBuf = new byte[16];
                    int read;
                    // The token cancels the single read after 3 seconds. At most 16 bytes are
                    // read, trimmed, and must begin with "OK" in any case, or the handshake counts
                    // as failed.
                    using (var respCts = new CancellationTokenSource(3000))
                    {
                        read = await _directStream.ReadAsync(respBuf, 0, respBuf.Length, respCts.Token);
                    }
                    var resp = Encoding.ASCII.GetString(respBuf, 0, read).Trim();
                    if (!resp.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Handshake rejected.");

                    // The stream is handed to the remote side only after the handshake succeeds,
                    // so remote operations never use an unverified connection.
                    _remote.DirectStream = _directStream;
                    _directCts = new CancellationTokenSource();
                    // The read loop runs on the thread pool and is not awaited; it stops when
                    // _directCts is cancelled in Cleanup.
                    _ = Task.Run(() => DirectReceiveLoopAsync(_directStream, _directCts.Token));
                    ModeText.Text = "  [Direct]";
                    StatusText.Text = $"Connected to PC-{_pcNumber:D2} ({ip})";

                    await InitPanesAsync();
                    // Returning here skips the relay setup entirely.
                    return;
                }
                catch { /* Fall through to relay */ }
            }

            // Relay fallback
            try { _directStream?.Close(); } catch { }
            // Closes whatever part of the direct attempt was opened and clears the fields, so the
            // relay session leaves no stray socket.
            try { _directTcp?.Close(); } catch { }
            _directStream = null;
            _directTcp = null;
            // The direct session is stopped before the relayed one is requested.
            await _svc.StopFileTransferSessionAsync(_pcNumber);
            if (_closed) return;

            ModeText.Text = "  [Server Relay]";
            StatusText.Text = $"Relaying through server for PC-{_pcNumber:D2}";
            _relayReadyTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _svc.RequestFileTransferSessionAsync(_pcNumber, relay: true);

            // The outcome is not checked: after the ready event or 5 seconds, whichever comes
            // first, the panes are loaded anyway.
            await Task.WhenAny(_relayReadyTcs.Task, Task.Delay(5000));

            await InitPanesAsync();
        }

        private void OnPortReceived(string ip, int port, int pcNum, string token)
        {
            // Events for other PCs are ignored. TrySetResult lets a duplicate or late event pass
            // without throwing.
            if (pcNum == _pcNumber)
                _portTcs?.TrySetResult((ip, port, token));
        }

        private void OnSessionReady(int pcNum)
        {
            if (pcNum == _pcNumber)
                _relayReadyTcs?.TrySetResult(true);
        }

        /// <summary>
        /// Ends on a null message, on cancellation checked between messages, or on any exception.
        /// Only FileTransferResponse messages reach the remote side; every other type is dropped.
        /// </summary>
        private async Task DirectReceiveLoopAsync(NetworkStream stream, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var msg = await NetworkHelper.ReceiveMessageAsync(stream, 16777216);
                    if (msg == null) break;
                    if (msg.Type == MessageType.FileTransferResponse)
                        _remote.HandleDirectResponse(msg.GetPayload<FileTransferEnvelope>());
                }
            }
            catch { }
        }

        private async Task InitPanesAsync()
        {
            LocalPane.Header = "LOCAL MACHINE";
            LocalPane.Attach(_local);

            RemotePane.Header = $"REMOTE MACHINE — PC-{_pcNumber:D2}";
            RemotePane.Attach(_remote);

            // Both panes load their drive lists concurrently; this completes when both finish.
            await Task.WhenAll(LocalPane.LoadDrivesAsync(), RemotePane.LoadDrivesAsync());
        }

        private void Cleanup()
        {
            // Set first so a ConnectAsync still awaiting stops before touching the relay setup.
            _closed = true;
            _activeCts?.Cancel();
            _directCts?.Cancel();
            _svc.FileTransferPortReceived -= OnPortReceived;
            _svc.FileTransferSessionReadyReceived -= OnSessionReady;
            _remote.Dispose();
            try { _directStream?.Close(); } catch { }
            try { _directTcp?.Close(); } catch { }
            // Not awaited because the Closing handler is synchronous; the stop request runs on its
            // own.
            _ = _svc.StopFileTransferSessionAsync(_pcNumber);
        }

        // ── Transfer operations ──────────────────────────────────────────

        private async Task SendAsync()
        {
            // Enumerate local files synchronously on UI thread (fast, just local FS)
            var selected = LocalPane.GetSelectedEntries();
            if (selected.Count == 0)
            {
                AdminToast.Show("Select file(s)/folder(s) to send.", isError: true);
                return;
            }

            // Folders are expanded into their files. The third tuple item is summed below as the
            // byte size.
            var localFiles = LocalFileTransferSide.EnumerateRecursive(selected.Select(r => r.FullPath)).ToList();
            if (localFiles.Count == 0)
            {
                AdminToast.Show("Nothing to send.", isError: true);
                return;
            }

            // Only the top-level selected names are checked against the destination listing, not
            // files inside selected folders.
            if (!ConfirmOverwrite(RemotePane, selected.Select(r => r.Name)))
                return;

            // For example, three 1 GB files give 3 GB, which exceeds WarnBytes, so an
            // informational toast appears but the transfer still proceeds.
            long totalBytes = localFiles.Sum(f => f.Item3);
            if (totalBytes > WarnBytes)
                AdminToast.Show($"Transferring {FilePaneControl.FileRow.FormatSize(totalBytes)} — this may take a while.", isError: false);

            // Captured before the await, so navigating the remote pane during the transfer does
            // not change where files go.
            string remoteDest = RemotePane.CurrentPath;
            await RunBatchAsync(
                $"Sending {localFiles.Count} file(s) to {remoteDest}…",
                (onProgress, token) =>
                    _remote.SendBatchAsync(localFiles, remoteDest, onProgress, token));

            // Runs even after failure or cancellation, because RunBatchAsync catches those itself.
            await RemotePane.RefreshAsync();
        }

        private async Task ReceiveAsync()
        {
            var selected = RemotePane.GetSelectedEntries();
            if (selected.Count == 0)
            {
                AdminToast.Show("Select file(s)/folder(s) to receive.", isError: true);
                return;
            }

            // A single folder in the selection makes the whole request recursive.
            bool recursive = selected.Any(r => r.IsDirectory);

            if (!ConfirmOverwrite(LocalPane, selected.Select(r => r.Name)))
                return;

            string localDest = LocalPane.CurrentPath;
            var paths = selected.Select(r => r.FullPath).ToList();

            await RunBatchAsync(
                $"Receiving {selected.Count} item(s) to {localDest}…",
                (onProgress, token) =>
                    _remote.ReceiveAsync(paths, recursive, localDest, onProgress, token));

            await LocalPane.RefreshAsync();
        }

        private bool ConfirmOverwrite(FilePaneControl destPane, IEnumerable<string> incomingNames)
        {
            var existing = new HashSet<string>(destPane.GetEntryNames(), StringComparer.OrdinalIgnoreCase);
            // Names are compared case-insensitively. For example, incoming "A.txt" and "a.txt"
            // count once, and they conflict if the destination holds "A.TXT", giving a count of 1
            // and a confirmation prompt.
            int conflicts = incomingNames.Distinct(StringComparer.OrdinalIgnoreCase).Count(existing.Contains);
            if (conflicts == 0) return true;
            return DarkMessageBox.Confirm($"{conflicts} item(s) already exist at the destination. Overwrite?", "File Transfer");
        }

        private async Task RunBatchAsync(
            string label,
            Func<Action<BatchProgress>, CancellationToken, Task<FileTransferBatchComplete>> run)
        {
            // Set before SetBusy enables the Cancel button, so a click always finds a source to
            // cancel.
            _activeCts = new CancellationTokenSource();
            SetBusy(true);
            AppendLog(label);

            try
            {
                var result = await run(p =>
                {
                    // Invoke blocks the reporting thread until the UI has drawn the progress.
                    Dispatcher.Invoke(() => UpdateProgress(p));
                }, _activeCts.Token);

                AppendLog($"Done: {result.Succeeded}/{result.TotalFiles} succeeded" +
                    (result.Failed > 0 ? $", {result.Failed} failed" : "."));
                // Only the first five error messages are logged; the failed count above still
                // covers all of them.
                foreach (var err in result.Errors.Take(5))
                    AppendLog("  ! " + err);
            }
            catch (OperationCanceledException)
            {
                AppendLog("Cancelled.");
            }
            catch (Exception ex)
            {
                AppendLog("Error: " + ex.Message);
                AdminToast.Show(ex.Message, isError: true);
            }
            finally
            {
                SetBusy(false);
                // Cleared so a later Cancel click or Cleanup does nothing once the batch is over.
                _activeCts = null;
            }
        }

        private void UpdateProgress(BatchProgress p)
        {
            // The Math.Max keeps the maximum at least 1. For example, with TotalBytes 0 the
            // maximum becomes 1 and the value min(0, 0) = 0. The Math.Min keeps the value from
            // exceeding the total.
            ProgressBarEl.Maximum = Math.Max(1, p.TotalBytes);
            ProgressBarEl.Value = Math.Min(p.BytesDone, p.TotalBytes);
            ProgressText.Text = $"{p.CurrentFile}  ({FilePaneControl.FileRow.FormatSize(p.BytesDone)}/{FilePaneControl.FileRow.FormatSize(p.TotalBytes)})";
        }

        private void SetBusy(bool busy)
        {
            SendBtn.IsEnabled = !busy;
            ReceiveBtn.IsEnabled = !busy;
            DeleteBtn.IsEnabled = !busy;
            NewFolderBtn.IsEnabled = !busy;
            RenameBtn.IsEnabled = !busy;
            // Cancel is the only button enabled while busy; the others are disabled to prevent
            // overlapping operations.
            CancelBtn.IsEnabled = busy;
            if (!busy) { ProgressBarEl.Value = 0; ProgressText.Text = ""; }
        }

        // ── Extra operations ─────────────────────────────────────────────

        private IFileTransferSide SideFor(FilePaneControl pane) =>
            pane == LocalPane ? (IFileTransferSide)_local : _remote;

        private async Task DeleteSelectedAsync()
        {
            // The fallback covers a null active pane, although the constructor already assigns
            // one.
            var pane = _activePane ?? LocalPane;
            var selected = pane.GetSelectedEntries();
            if (selected.Count == 0) { AdminToast.Show("Select item(s) to delete.", isError: true); return; }
            if (!DarkMessageBox.Confirm($"Delete {selected.Count} item(s)? This cannot be undone.", "Delete")) return;

            // Routed to the local or remote side depending on which pane was last clicked; the
            // pane is refreshed whether or not every delete succeeded.
            bool ok = await SideFor(pane).DeleteAsync(selected.Select(r => r.FullPath));
            if (!ok) AdminToast.Show("Some items could not be deleted.", isError: true);
            await pane.RefreshAsync();
        }

        private async Task NewFolderAsync()
        {
            var pane = _activePane ?? LocalPane;
            // A blank or cancelled entry stops here without contacting either side.
            var name = DarkInputBox.Show("Folder name:", "New Folder", "New Folder", true);
            if (string.IsNullOrWhiteSpace(name)) return;

            bool ok = await SideFor(pane).CreateFolderAsync(pane.CurrentPath, name);
            if (!ok) AdminToast.Show("Could not create folder.", isError: true);
            await pane.RefreshAsync();
        }

        private async Task RenameSelectedAsync()
        {
            var pane = _activePane ?? LocalPane;
            var selected = pane.GetSelectedEntries();
            // Rename needs exactly one item; zero or several shows an error toast.
            if (selected.Count != 1) { AdminToast.Show("Select exactly one item to rename.", isError: true); return; }

            var newName = DarkInputBox.Show("New name:", "Rename", selected[0].Name, true);
            // An unchanged name is treated as nothing to do, so no rename request is sent.
            if (string.IsNullOrWhiteSpace(newName) || newName == selected[0].Name) return;

            bool ok = await SideFor(pane).RenameAsync(selected[0].FullPath, newName);
            if (!ok) AdminToast.Show("Could not rename item.", isError: true);
            await pane.RefreshAsync();
        }

        // ── History ───────────────────────────────────────────────────────

        private void AppendLog(string line)
        {
            // Marshalled to the UI thread, so it can be called from any thread.
            Dispatcher.Invoke(() =>
            {
                HistoryList.Items.Add($"{DateTime.Now:HH:mm:ss}  {line}");
                if (HistoryList.Items.Count > 0)
                    HistoryList.ScrollIntoView(HistoryList.Items[HistoryList.Items.Count - 1]);
            });
        }
    }
}
