/*
 * Lets the operator pick either a client app from the supplied list or a saved custom launch entry
 * (a path or URI with an optional working folder and parameters), then raises LaunchRequested with
 * the choice held in the Selected* properties. Picking a row in one list clears the selection in
 * the other, so a launch normally refers to one source. Custom entries are read once from a JSON
 * file under the admin folder when the dialog is built, and the whole list is rewritten after each
 * add or remove. The dialog does not close itself on launch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Newtonsoft.Json;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Rennetor.Admin.Windows
{
    public partial class LaunchProgramDialog : Window
    {
        private static readonly string SavePath = Path.Combine(AppPaths.Admin, "custom_launch.json");
        /// <summary>
        /// True only while a handler is clearing the other list, so that list's own
        /// SelectionChanged handler returns at once instead of acting on the programmatic change.
        /// </summary>
        private bool _suppressSelection;

        /// <summary>
        /// These four are reset on every Launch_Click; after a successful launch either
        /// SelectedAppId is set or SelectedPath is set, never both.
        /// </summary>
        public int? SelectedAppId { get; private set; }
        public string? SelectedPath { get; private set; }
        public string? SelectedWorkingDir { get; private set; }
        public string? SelectedParams { get; private set; }

        /// <summary>
        /// Raised only after the Selected* properties are filled, so subscribers read them from the
        /// dialog inside their handler.
        /// </summary>
        public event Action? LaunchRequested;

        private readonly ObservableCollection<CustomLaunchEntry> _custom = new();

        public LaunchProgramDialog(IEnumerable<ClientApp> apps)
        {
            InitializeComponent();
            AppList.ItemsSource = apps;
            // Binding the collection before LoadCustom lets the loaded entries appear through the
            // collection's change notifications.
            CustomList.ItemsSource = _custom;
            LoadCustom();
        }

        private void AppList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suppressSelection || AppList.SelectedItem == null) return;
            _suppressSelection = true;
            CustomList.SelectedIndex = -1;
            _suppressSelection = false;
        }

        private void CustomList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suppressSelection || CustomList.SelectedItem == null) return;
            _suppressSelection = true;
            AppList.SelectedIndex = -1;
            _suppressSelection = false;
        }

        private void AddCustom_Click(object sender, RoutedEventArgs e)
        {
            // Clears the form so values typed for a previous entry are not carried into the next
            // one.
            AddName.Text = AddPath.Text = AddWorkingDir.Text = AddParams.Text = "";
            AddForm.Visibility = Visibility.Visible;
            AddName.Focus();
        }

        private void RemoveCustom_Click(object sender, RoutedEventArgs e)
        {
            // Removes the selected entry by reference and rewrites the file; with nothing
            // selected, nothing is saved.
            if (CustomList.SelectedItem is CustomLaunchEntry ent)
            {
                _custom.Remove(ent);
                PersistCustom();
            }
        }

        private void SaveCustom_Click(object sender, RoutedEventArgs e)
        {
            // Only the path is required; a blank name falls back to the trimmed path, so name ""
            // and path " game.exe " store Name and Path both as "game.exe". Identical entries can
            // be added more than once.
            if (string.IsNullOrWhiteSpace(AddPath.Text))
            {
                AdminToast.Show("Path / URI is required.", true);
                return;
            }
            _custom.Add(new CustomLaunchEntry
            {
                Name = string.IsNullOrWhiteSpace(AddName.Text) ? AddPath.Text.Trim() : AddName.Text.Trim(),
                Path = AddPath.Text.Trim(),
                WorkingDir = AddWorkingDir.Text.Trim(),
                Params = AddParams.Text.Trim()
            });
            PersistCustom();
            AddForm.Visibility = Visibility.Collapsed;
        }

        private void CancelAdd_Click(object sender, RoutedEventArgs e)
        {
            AddForm.Visibility = Visibility.Collapsed;
        }

        private void LoadCustom()
        {
            try
            {
                // A missing file leaves the list empty, and JSON that deserializes to null adds
                // nothing; any read or parse exception is caught, keeping whatever entries were
                // already added.
                if (!File.Exists(SavePath)) return;
                var list = JsonConvert.DeserializeObject<List<CustomLaunchEntry>>(File.ReadAllText(SavePath));
                if (list == null) return;
                foreach (var e in list) _custom.Add(e);
            }
            catch { }
        }

        private void PersistCustom()
        {
            try
            {
                // Creates the parent folder before writing; a failed write is caught, so the
                // on-screen list can then differ from the file.
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
                File.WriteAllText(SavePath, JsonConvert.SerializeObject(_custom, Formatting.Indented));
            }
            catch { }
        }

        private void Launch_Click(object sender, RoutedEventArgs e)
        {
            // Clears values left by an earlier launch so a custom launch never carries a stale app
            // id, or the reverse.
            SelectedAppId = null;
            SelectedPath = null;
            SelectedWorkingDir = null;
            SelectedParams = null;

            // The app list is checked first; the selection handlers normally keep at most one list
            // selected.
            if (AppList.SelectedItem is ClientApp app)
            {
                SelectedAppId = app.Id;
            }
            else if (CustomList.SelectedItem is CustomLaunchEntry ent)
            {
                SelectedPath = ent.Path;
                // Blank working folder or parameters become null rather than empty strings.
                SelectedWorkingDir = string.IsNullOrWhiteSpace(ent.WorkingDir) ? null : ent.WorkingDir;
                SelectedParams = string.IsNullOrWhiteSpace(ent.Params) ? null : ent.Params;
            }
            else
            {
                AdminToast.Show("Select an app or custom entry to launch.", true);
                return;
            }
            LaunchRequested?.Invoke();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }

    public class CustomLaunchEntry
    {
        public string Name       { get; set; } = "";
        public string Path       { get; set; } = "";
        public string WorkingDir { get; set; } = "";
        public string Params     { get; set; } = "";
        /// <summary>
        /// Parameters are appended after a space only when present: Path "game.exe" with Params
        /// "-windowed" shows "game.exe -windowed"; with blank Params it shows "game.exe".
        /// </summary>
        public string DisplayPath => string.IsNullOrWhiteSpace(Params) ? Path : Path + " " + Params;
    }
}
