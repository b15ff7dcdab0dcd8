using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Rennetor.Admin.Services;

namespace Rennetor.Admin.Controls
{
    /// <summary>
    /// One pane of the file manager: the drives of its side, or one folder's contents. A double
    /// click opens a folder or drive, ↑ goes to the parent (from a root, back to the drives).
    /// </summary>
    public partial class FilePaneControl : UserControl
    {
        /// <summary>One line of the pane: a drive, a folder or a file.</summary>
        public class FileRow
        {
            public string Name { get; init; } = "";
            public string FullPath { get; init; } = "";
            public bool IsDirectory { get; init; }
            public string DisplayName => (IsDirectory ? "📁 " : "") + Name;
            public string SizeText { get; init; } = "";
            public string ModifiedText { get; init; } = "";

            /// <summary>Bytes in the largest unit that keeps the number at least 1, e.g. 1536 → "1.5 KB".</summary>
            public static string FormatSize(long bytes)
            {
                string[] units = { "B", "KB", "MB", "GB", "TB" };
                double value = bytes;
                int unit = 0;
                while (value >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
                return unit == 0 ? $"{bytes} B" : $"{value:0.#} {units[unit]}";
            }
        }

        private IFileTransferSide? _side;
        private List<FileRow> _rows = new();

        /// <summary>The folder shown; empty while the drives are listed.</summary>
        public string CurrentPath { get; private set; } = "";

        public string Header
        {
            get => HeaderText.Text;
            set => HeaderText.Text = value;
        }

        /// <summary>A listing the side could not give, with its reason; the pane keeps what it showed.</summary>
        public event Action<string>? NavigationFailed;

        public FilePaneControl()
        {
            InitializeComponent();
        }

        public void Attach(IFileTransferSide side) => _side = side;

        public async Task LoadDrivesAsync()
        {
            if (_side is null) return;
            var result = await _side.ListDrivesAsync();
            if (result.Error.Length > 0) { NavigationFailed?.Invoke(result.Error); return; }
            CurrentPath = "";
            Show(result.Drives.Select(d => new FileRow
            {
                Name = d.Name,
                FullPath = d.Name,
                IsDirectory = true,
                SizeText = d.TotalBytes > 0 ? $"{FileRow.FormatSize(d.FreeBytes)} free" : "",
                ModifiedText = d.Label
            }));
        }

        public Task RefreshAsync() => CurrentPath.Length == 0 ? LoadDrivesAsync() : NavigateAsync(CurrentPath);

        private async Task NavigateAsync(string path)
        {
            if (_side is null) return;
            var result = await _side.ListDirAsync(path);
            if (result.Error.Length > 0) { NavigationFailed?.Invoke($"{path}: {result.Error}"); return; }
            CurrentPath = path;
            Show(result.Entries.Select(e => new FileRow
            {
                Name = e.Name,
                FullPath = Path.Combine(path, e.Name),
                IsDirectory = e.IsDirectory,
                SizeText = e.IsDirectory ? "" : FileRow.FormatSize(e.Size),
                ModifiedText = e.Modified == default ? "" : e.Modified.ToString("yyyy-MM-dd HH:mm")
            }));
        }

        private void Show(IEnumerable<FileRow> rows)
        {
            _rows = rows.ToList();
            EntryList.ItemsSource = _rows;
            PathText.Text = CurrentPath;
        }

        public List<FileRow> GetSelectedEntries() => EntryList.SelectedItems.OfType<FileRow>().ToList();

        public IEnumerable<string> GetEntryNames() => _rows.Select(r => r.Name);

        private async void EntryList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (EntryList.SelectedItem is FileRow { IsDirectory: true } row)
                await NavigateAsync(row.FullPath);
        }

        private async void BtnUp_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPath.Length == 0) return;
            var parent = Path.GetDirectoryName(CurrentPath);
            if (string.IsNullOrEmpty(parent)) await LoadDrivesAsync();
            else await NavigateAsync(parent);
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    }
}
