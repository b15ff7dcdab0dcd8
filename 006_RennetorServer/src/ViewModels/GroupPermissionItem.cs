/*
 * One permission checkbox bound to an EmployeeGroup, with PermGroupSection grouping the rows under
 * a header. IsGranted reads and edits the group's Permissions string through PermissionKey, and
 * locked rows always read as granted.
 */
using Rennetor.Shared.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rennetor.Server.ViewModels
{

    public class GroupPermissionItem : INotifyPropertyChanged
    {
        private EmployeeGroup? _group;

        public event PropertyChangedEventHandler? PropertyChanged;
        public void Notify([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new(p));

        public string Key { get; }
        public string Label { get; }
        public string Tooltip { get; init; } = "";
        public bool IsLocked { get; init; } = false;
        public string[] AllKeys { get; set; } = Array.Empty<string>();
        public Action? RefreshSiblings { get; set; }

        public EmployeeGroup? Group
        {
            get => _group;
            // Whether the key is granted depends on the group, so swapping the group refreshes
            // IsGranted.
            set { _group = value; Notify(nameof(IsGranted)); }
        }

        public bool IsGranted
        {
            get => IsLocked || (_group != null && PermissionKey.Has(_group.Permissions, Key));
            set
            {
                // Locked rows and rows with no group ignore writes.
                if (IsLocked || _group is null) return;
                // When revoking from an empty list, the list is first set to every key joined by
                // commas. With AllKeys a, b and c, revoking b starts from "a,b,c" before Remove
                // runs.
                if (!value && string.IsNullOrEmpty(_group.Permissions) && AllKeys.Length > 0)
                    _group.Permissions = string.Join(",", AllKeys);
                _group.Permissions = value
                    ? PermissionKey.Add(_group.Permissions, Key)
                    : PermissionKey.Remove(_group.Permissions, Key);
                // The shared Permissions string may have changed for every key, including through
                // the expansion above, so the other rows are asked to re-read it.
                RefreshSiblings?.Invoke();
                Notify(nameof(IsGranted));
            }
        }

        public GroupPermissionItem(string key, string label) { Key = key; Label = label; }
    }

    public class PermGroupSection
    {
        public string Header { get; init; } = "";
        public IReadOnlyList<GroupPermissionItem> Items { get; init; } = Array.Empty<GroupPermissionItem>();
    }
}
