using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Services
{
    /// <summary>The admin machine's own file system, answered with the same result types the PC sends.</summary>
    public class LocalFileTransferSide : IFileTransferSide
    {
        /// <summary>
        /// Every file under the given paths: (full path, path relative to the selected item's
        /// folder, size). A selected folder keeps its own name in the relative paths, so the tree is
        /// rebuilt under the destination; paths that do not exist are skipped.
        /// </summary>
        public static IEnumerable<(string FullPath, string RelPath, long Size)> EnumerateRecursive(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                if (File.Exists(path))
                {
                    yield return (path, Path.GetFileName(path), new FileInfo(path).Length);
                }
                else if (Directory.Exists(path))
                {
                    // A drive root has no parent: its files are relative to the root itself.
                    string root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)) ?? path;
                    foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                        yield return (file, Path.GetRelativePath(root, file), new FileInfo(file).Length);
                }
            }
        }

        public Task<FileTransferListDrivesResult> ListDrivesAsync() => Task.Run(() =>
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
        });

        public Task<FileTransferListDirResult> ListDirAsync(string path) => Task.Run(() =>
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
        });

        public Task<bool> CreateFolderAsync(string parentPath, string name) => Task.Run(() =>
        {
            try { Directory.CreateDirectory(Path.Combine(parentPath, name)); return true; }
            catch { return false; }
        });

        public Task<bool> RenameAsync(string path, string newName) => Task.Run(() =>
        {
            try
            {
                string target = Path.Combine(Path.GetDirectoryName(path) ?? "", newName);
                if (Directory.Exists(path)) Directory.Move(path, target);
                else File.Move(path, target);
                return true;
            }
            catch { return false; }
        });

        public Task<bool> DeleteAsync(IEnumerable<string> paths) => Task.Run(() =>
        {
            bool all = true;
            foreach (var path in paths.ToList())
            {
                try
                {
                    if (Directory.Exists(path)) Directory.Delete(path, true);
                    else if (File.Exists(path)) File.Delete(path);
                    else all = false;
                }
                catch { all = false; }
            }
            return all;
        });
    }
}
