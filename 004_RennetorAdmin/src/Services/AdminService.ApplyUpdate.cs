using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rennetor.Admin.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Rennetor.Shared.Helpers;
using Microsoft.Win32;

namespace Rennetor.Admin.Services
{
    public partial class AdminService
    {
        public async Task HandleUpdateResult(NetworkMessage msg)
        {
            try
            {
                _updateTimeoutCts?.Cancel(); // reply arrived — don't let the timeout fire

                // A null payload becomes an empty object, so result.Files is missing and the catch
                // below reports "no update" instead of leaving the caller waiting.
                dynamic result = JsonConvert.DeserializeObject<object>(msg.Payload ?? "{}")!;
                var files = JArray.FromObject(result.Files);
                if (files.Count == 0)
                {
                    _ = _updateCheckTcs?.TrySetResult(false); // Already latest
                    return;
                }

                // Skip files whose checksum already matches on disk
                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                // The trailing separator stops a sibling folder such as "App2" from passing the
                // prefix test for "App".
                string appRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDir)) + Path.DirectorySeparatorChar;
                var filesNeeded = new List<string>();
                foreach (var item in files)
                {
                    string relPath  = (string)item["RelPath"];
                    string checksum = (string)item["Checksum"];
                    // GetFullPath resolves any ".." segments, so the StartsWith test below sees
                    // the real target and a RelPath like "../x" falls outside appRoot and is
                    // skipped.
                    string localPath = Path.GetFullPath(Path.Combine(appDir, relPath.Replace('/', Path.DirectorySeparatorChar)));
                    if (!localPath.StartsWith(appRoot, StringComparison.OrdinalIgnoreCase))
                        continue; // only files inside the application folder are updated
                    if (!File.Exists(localPath) || ComputeLocalChecksum(localPath) != checksum)
                        filesNeeded.Add(relPath);
                }

                if (filesNeeded.Count == 0)
                {
                    _ = _updateCheckTcs?.TrySetResult(false); // Already up to date
                    return;
                }

                UpdateStatusChanged?.Invoke($"Downloading update ({filesNeeded.Count} file{(filesNeeded.Count == 1 ? "" : "s")})...");
                UpdateDownloadProgress?.Invoke(0);

                string staging = AppPaths.StagingFor("Admin");
                // Open streams from an earlier download are disposed before the staging folder is
                // deleted, since Windows will not delete a folder while files in it are held open.
                lock (_updateLock)
                {
                    foreach (var fs in _updateStreams.Values)
                        try { fs.Dispose(); } catch { }
                    _updateStreams.Clear();
                    _updateStagingDir = null;
                }
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);

                // The counters are set only after the folder exists, so no chunk handler can find
                // a staging path that is about to be wiped.
                lock (_updateLock)
                {
                    _updateStagingDir      = staging;
                    // Only files that differ locally are counted, e.g. 40 listed with 37 matching
                    // gives 3 expected.
                    _updateFilesExpected   = filesNeeded.Count;  // reflects actual downloads
                    _updateFilesComplete   = 0;
                }

                await Send(NetworkMessage.Create(MessageType.UpdateFileRequest,
                    new { AppType = "admin", Files = filesNeeded }));
            }
            catch (Exception)
            {
                // Any failure resolves the check as false, so an awaiting caller never hangs.
                _ = _updateCheckTcs?.TrySetResult(false);
            }
        }

        // ── Apply downloaded update ───────────────────────────────────────────────
        // Hands off to the updater, then shuts this application down.
        public async Task ApplyUpdateAndRestart()
        {
            try
            {
                string appDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? "")
                                ?? AppDomain.CurrentDomain.BaseDirectory;
                string updaterPath = Path.Combine(appDir, "Rennetor.Updater.exe");
                // Without the updater there is nothing to hand over to, so the app keeps running.
                if (!File.Exists(updaterPath)) return;

                // Shut down the app cleanly so its files are released.
                try { _cts?.Cancel(); _tcp?.Close(); } catch { }
                await Task.Delay(150);   // let WPF closing event flush

                // Record the version we're leaving before the updater runs.
                try { File.WriteAllText(Path.Combine(appDir, "_just_updated"), CurrentVersionString()); } catch { }

                // The updater gets this process id so it can wait for this process to exit before
                // replacing files.
                int pid = Process.GetCurrentProcess().Id;
                var psi = new ProcessStartInfo(updaterPath, pid.ToString()) { UseShellExecute = true };
                Process.Start(psi);

                // Cleanly exit this process.
                System.Windows.Application.Current?.Dispatcher.Invoke(
                    () => System.Windows.Application.Current.Shutdown());
            }
            catch (Exception) { /* updater launch failed — app stays on current version */ }
        }
    }
}
