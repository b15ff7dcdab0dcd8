/*
 * Applies a staged update over the folder holding this program and then restarts the application
 * found there. Main picks the target application by which executable sits beside it, and picks the
 * staging folder from that choice. If staging exists, it waits for the parent process to exit and
 * shows a progress form. A pool thread meanwhile runs ApplyUpdate, which feeds the form and closes
 * it when done, and Main then launches the target. ApplyUpdate swaps the updater's own files aside
 * by renaming, retries other copies, and deletes staging only when every file succeeded.
 */
using System.Diagnostics;
using Rennetor.Updater;

internal class Program
{
    private static void Main(string[] args)
    {
        // Resolve our own identity from our own assembly (under Mono the process module is mono itself).
        var processPath = typeof(Program).Assembly.Location;
        // GetDirectoryName returns null for a root path, so the base directory serves as the
        // fallback.
        var selfDir = Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory;
        var selfName = Path.GetFileName(processPath);
        // For example, "Updater.exe" yields "Updater.dll"; ApplyUpdate treats both names as the
        // updater's own files.
        var selfDll = Path.GetFileNameWithoutExtension(selfName) + ".dll";

        Log($"updater starting, args={string.Join(" ", args)}");

        // Clean up .old files left by a previous update run (running .NET files can be
        // renamed even when locked — this is how we safely swap our own DLL/exe).
        try
        {
            foreach (var old in Directory.GetFiles(selfDir, "*.old"))
            {
                // Each delete is guarded on its own so one still-locked file doesn't stop the
                // rest; the outer catch covers the directory listing.
                try { File.Delete(old); } catch { }
            }
        }
        catch { }

        // Staging lives in the platform-scoped shared application data dir.
        // selfDir may contain release files when the updater lives in the release folder.
        var component = File.Exists(Path.Combine(selfDir, "Rennetor.Client.exe")) ? "Rennetor.Client.exe"
                      : File.Exists(Path.Combine(selfDir, "Rennetor.Admin.exe")) ? "Rennetor.Admin.exe" : "";
        // The Client executable wins when both are present; an empty platform means neither was
        // found, so staging falls back to selfDir and LaunchTarget later starts nothing.
        var platform = component == "Rennetor.Client.exe" ? "Client"
                     : component == "Rennetor.Admin.exe" ? "Admin" : "";
        var staging = platform.Length > 0
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Rennetor", platform, "_staging")
            : Path.Combine(selfDir, "_staging");

        // With no staging folder there is nothing to apply, so no form is shown and the target is
        // just launched.
        if (Directory.Exists(staging))
        {
            // Allow parent to exit and release any file locks.
            if (args.Length > 0 && int.TryParse(args[0], out var parentPid))
            {
                // Waits at most 8 seconds; an unknown or already exited pid throws and is ignored,
                // so the update proceeds at once.
                try { Process.GetProcessById(parentPid).WaitForExit(8000); } catch { }
            }

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            var form = new UpdateProgressForm();
            // The handle is made now, on the thread that runs the form, so the worker's progress
            // and close calls are marshalled to it even before Application.Run starts.
            _ = form.Handle;

            // Copying runs off the form's thread so Application.Run keeps pumping messages while
            // files are replaced.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var files = Directory.GetFiles(staging, "*", SearchOption.AllDirectories);
                ApplyUpdate(selfDir, selfName, selfDll, staging, files, (done, total, file) =>
                    form.Report(done, total, file));
                form.SetComplete();
                // The pause keeps the completed state visible; closing the form then ends
                // Application.Run so Main can launch the target.
                Thread.Sleep(600);
                form.Invoke(form.Close);
            });

            System.Windows.Forms.Application.Run(form);
        }

        LaunchTarget(selfDir, component);
    }

    internal static void ApplyUpdate(string appDir, string selfName, string selfDll,
                                     string staging, string[] files, Action<int, int, string> progress)
    {
        var anyFailed = false;
        for (var index = 0; index < files.Length; index++)
        {
            var src = files[index];
            // For example, staging "C:\S\_staging" and file "C:\S\_staging\lib\a.dll" give
            // "lib\a.dll", copied to appDir\lib\a.dll.
            var relativePath = src.Substring(staging.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var dest = Path.Combine(appDir, relativePath);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Progress is reported before the copy, so "done" counts files already handled;
                // the call after the loop reports the full total.
                progress(index, files.Length, relativePath);

                // Only top-level names can match, since files in subfolders keep their folder in
                // relativePath.
                var isSelfExe = string.Equals(relativePath, selfName, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(relativePath, selfDll, StringComparison.OrdinalIgnoreCase);
                if (isSelfExe)
                {
                    var old = dest + ".old";
                    try { File.Delete(old); } catch { }
                    try
                    {
                        // Renaming aside and then copying without overwrite replaces a running
                        // file that could not be overwritten in place.
                        File.Move(dest, old);
                        File.Copy(src, dest, overwrite: false);
                    }
                    catch (Exception ex)
                    {
                        Log($"self-replace failed for {relativePath}: {ex.GetType().Name}: {ex.Message}");
                        // Roll back self-replace so the updater keeps working for next attempt.
                        try { if (!File.Exists(dest)) File.Move(old, dest); } catch { }
                        anyFailed = true;
                    }
                    continue;
                }

                Exception? lastError = null;
                var success = false;
                // Up to five attempts with 300 ms between them and no wait after the last, so at
                // most 1.2 s of sleeping per file.
                for (var attempt = 0; attempt < 5 && !success; attempt++)
                {
                    try
                    {
                        File.Copy(src, dest, overwrite: true);
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                        if (attempt < 4) Thread.Sleep(300);
                    }
                }
                // When plain copying keeps failing on an existing file, the rename-aside swap used
                // for the updater's own files is tried once.
                if (!success && File.Exists(dest))
                {
                    var old = dest + ".old";
                    try { File.Delete(old); } catch { }
                    try
                    {
                        File.Move(dest, old);
                        File.Copy(src, dest, overwrite: false);
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                        try { if (!File.Exists(dest)) File.Move(old, dest); } catch { }
                    }
                }
                if (!success)
                {
                    anyFailed = true;
                    Log($"failed to copy {relativePath} after 5 attempts: {lastError?.GetType().Name}: {lastError?.Message}");
                }
            }
            catch (Exception ex)
            {
                anyFailed = true;
                Log($"unexpected error updating {relativePath}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Final report with an empty file name marks all files as processed.
        progress(files.Length, files.Length, "");

        // Keep staging on partial failure so the next startup re-detects and retries.
        if (!anyFailed)
        {
            try { Directory.Delete(staging, true); }
            catch (Exception ex) { Log($"staging cleanup failed: {ex.Message}"); }
        }
        else
        {
            Log("update completed with errors — leaving _staging in place for retry");
        }
    }

    internal static void LaunchTarget(string appDir, string targetExe)
    {
        if (string.IsNullOrWhiteSpace(targetExe))
        {
            Log("LaunchTarget: no target exe detected next to updater");
            return;
        }
        // A rooted path is used as given; Main passes a bare file name, which is resolved against
        // appDir.
        var exePath = Path.IsPathRooted(targetExe) ? targetExe : Path.Combine(appDir, targetExe);
        if (!File.Exists(exePath))
        {
            Log($"LaunchTarget: {exePath} does not exist");
            return;
        }
        try
        {
            // Starts the executable directly without the shell and does not wait for it.
            Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            Log($"LaunchTarget: {ex.GetType().Name}: {ex.Message}");
        }
    }

    internal static void Log(string message)
    {
        try
        {
            // The log goes under AppContext.BaseDirectory rather than selfDir; any failure is
            // swallowed so logging never interrupts the update.
            var dir = Path.Combine(AppContext.BaseDirectory, "Data");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "update.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
        }
        catch { }
    }
}
