using System.Collections.Generic;
using System.Threading.Tasks;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Services
{
    /// <summary>
    /// One side of the file manager (this machine or the PC). A pane browses through it and the
    /// transfer window's folder, rename and delete buttons act on the side of the pane last used.
    /// Failures come back as false or as the result's Error, never as exceptions.
    /// </summary>
    public interface IFileTransferSide
    {
        Task<FileTransferListDrivesResult> ListDrivesAsync();
        Task<FileTransferListDirResult> ListDirAsync(string path);
        Task<bool> CreateFolderAsync(string parentPath, string name);
        /// <summary>NewName is a name only; the item stays in its folder.</summary>
        Task<bool> RenameAsync(string path, string newName);
        /// <summary>True when every path was deleted; folders go with their contents.</summary>
        Task<bool> DeleteAsync(IEnumerable<string> paths);
    }

    /// <summary>Where a batch stands: the file being moved and the bytes so far of the batch.</summary>
    public class BatchProgress
    {
        public string CurrentFile { get; set; } = "";
        public long BytesDone { get; set; }
        /// <summary>
        /// For a send, the whole batch; for a receive, the files announced so far (the PC names each
        /// file's size as it begins it).
        /// </summary>
        public long TotalBytes { get; set; }
    }
}
