using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Rennetor.Server.Data;
using Rennetor.Shared.Helpers;
using Microsoft.Data.Sqlite;

namespace Rennetor.Server.Services;

/// <summary>Metadata for a single backup file on disk.</summary>
public class BackupFileInfo
{
    public string FileName { get; set; } = "";
    public string SizeDisplay { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Creates timestamped SQLite backups on a schedule, prunes old ones, and
/// restores/deletes them on demand. Uses SQLite's online-backup API so a backup
/// is consistent even while the server is running.
/// </summary>
public class BackupService
{
    private readonly DatabaseService _db;
    private readonly string _backupDir;
    private System.Threading.Timer? _timer;

    public string BackupDir => _backupDir;

    public BackupService(DatabaseService db)
    {
        _db = db;
        _backupDir = Path.Combine(AppPaths.Server, "Data", "Backups");
        Directory.CreateDirectory(_backupDir);
    }

    /// <summary>
    /// (Re)starts the periodic backup timer. If a backup is already overdue, one runs
    /// immediately on startup so a long-stopped backup resumes on the next launch.
    /// </summary>
    public void Start()
    {
        Stop();

        // Catch-up: run now if the last backup is older than the configured interval.
        try { if (IsDue()) RunBackup("startup"); } catch { }

        _timer = new System.Threading.Timer(_ =>
        {
            try { if (IsDue()) RunBackup("scheduled"); } catch { }
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>Takes a consistent snapshot of the live database via SQLite's online backup API.</summary>
    public void RunBackup(string reason)
    {
        try
        {
            Directory.CreateDirectory(_backupDir);
            // Second-resolution timestamps; two backups within the same second target the same
            // file name.
            var fileName = $"Rennetor_{DateTime.Now:yyyyMMdd_HHmmss}.db";
            var destPath = Path.Combine(_backupDir, fileName);

            using var source = _db.Open();
            using var dest = new SqliteConnection($"Data Source={destPath}");
            dest.Open();
            // The online backup copies a consistent snapshot even while other connections are
            // writing.
            source.BackupDatabase(dest);

            // LastBackupAt is written only after the copy succeeds, so a failed backup stays due
            // and is retried on the next tick.
            _db.SetSetting("LastBackupAt", DateTime.Now.ToString("o"));
            CleanupOldBackups();
        }
        catch { throw; }
    }

    /// <summary>Deletes backups that are both outside the retention window and beyond the newest 10.</summary>
    public void CleanupOldBackups()
    {
        // A non-numeric retention setting falls back to 60 days.
        var retentionDays = int.TryParse(_db.GetSetting("BackupRetentionDays", "60"), out var d) ? d : 60;
        var cutoff = DateTime.Now.AddDays(-retentionDays);

        // Deletion needs both conditions: the newest 10 backups are always kept even if older than
        // the cutoff, and anything past them survives while still inside the window.
        var toDelete = Directory.GetFiles(_backupDir, "Rennetor_*.db")
            .OrderByDescending(File.GetLastWriteTime)
            .Skip(10)
            .Where(f => File.GetLastWriteTime(f) < cutoff);

        foreach (var f in toDelete)
        {
            try { File.Delete(f); } catch { }
        }
    }

    /// <summary>True when the configured interval has elapsed since <c>LastBackupAt</c> (or no backup has ever run).</summary>
    public bool IsDue()
    {
        // An absent or unparseable LastBackupAt counts as overdue, so a fresh install backs up at
        // startup.
        if (!DateTime.TryParse(_db.GetSetting("LastBackupAt", ""), out var last)) return true;
        var interval = int.TryParse(_db.GetSetting("BackupIntervalValue", "24"), out var v) ? v : 24;
        var unit = _db.GetSetting("BackupIntervalUnit", "Hours");
        // The value is read in the chosen unit; any unit other than "Days" or "Minutes" is treated
        // as hours, so value 2 with "Days" means 48 hours between backups.
        var spanVal = unit == "Days" ? TimeSpan.FromDays(interval)
            : unit == "Minutes" ? TimeSpan.FromMinutes(interval) : TimeSpan.FromHours(interval);
        return DateTime.Now - last >= spanVal;
    }

    /// <summary>Lists backup files newest-first, formatted for display.</summary>
    public List<BackupFileInfo> ListBackups()
    {
        if (!Directory.Exists(_backupDir)) return new List<BackupFileInfo>();
        return Directory.GetFiles(_backupDir, "Rennetor_*.db")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTime)
            .Select(f => new BackupFileInfo
            {
                FileName = f.Name,
                SizeDisplay = FormatSize(f.Length),
                CreatedAt = f.LastWriteTime
            })
            .ToList();
    }

    /// <summary>
    /// Restores the live database from a chosen backup. Closes all connections, copies
    /// the backup over the live file, and removes stale WAL/SHM files.
    /// </summary>
    public bool RestoreBackup(string fileName, out string? error)
    {
        error = null;
        var source = Path.Combine(_backupDir, fileName);
        if (!File.Exists(source)) { error = "Backup file not found."; return false; }
        // Stopping the timer keeps a scheduled backup from opening the database while its file is
        // being replaced; it is not restarted here.
        Stop();
        try
        {
            // Pooled connections hold the database file open; clearing them lets the copy
            // overwrite it.
            SqliteConnection.ClearAllPools();
            File.Copy(source, _db.DbPath, overwrite: true);
            // Leftover WAL/SHM files belong to the old database and would otherwise be replayed
            // against the restored file.
            foreach (var ext in new[] { "-wal", "-shm" })
            {
                var leftover = _db.DbPath + ext;
                if (File.Exists(leftover)) File.Delete(leftover);
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Deletes a single backup file from disk.</summary>
    public void DeleteBackup(string fileName)
    {
        var p = Path.Combine(_backupDir, fileName);
        if (!File.Exists(p)) return;
        SqliteConnection.ClearAllPools();
        File.Delete(p);
    }

    private static string FormatSize(long bytes)
    {
        // For example 1,572,864 bytes shows as "1.5 MB", and 2,048 as "2.0 KB".
        if (bytes >= 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes} B";
    }
}
