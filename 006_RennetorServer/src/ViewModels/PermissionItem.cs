using Rennetor.Shared.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rennetor.Server.ViewModels
{

    /// <summary>
    /// One permission toggle bound to an employee; setting Employee refreshes IsGranted for the new
    /// employee.
    /// </summary>
    public class PermissionItem : INotifyPropertyChanged
    {
        private Employee? _employee;

        public event PropertyChangedEventHandler? PropertyChanged;
        public void Notify([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new(p));

        public string Key { get; }
        public string Label { get; }
        public string Tooltip { get; init; } = "";
        public string[] AllKeys { get; set; } = Array.Empty<string>();
        public Action? RefreshSiblings { get; set; }

        public Employee? Employee
        {
            get => _employee;
            set { _employee = value; Notify(nameof(IsGranted)); }
        }

        public bool IsGranted
        {
            get => _employee != null && PermissionKey.Has(_employee.Permissions, Key);
            set
            {
                if (_employee is null) return;
                // Empty Permissions with a non-empty AllKeys is expanded to every key before
                // removal, so turning off one key keeps all the others granted.
                if (!value && string.IsNullOrEmpty(_employee.Permissions) && AllKeys.Length > 0)
                    _employee.Permissions = string.Join(",", AllKeys);
                _employee.Permissions = value
                    ? PermissionKey.Add(_employee.Permissions, Key)
                    : PermissionKey.Remove(_employee.Permissions, Key);
                // Other toggles read the same Permissions string, so they are refreshed after it
                // changes.
                RefreshSiblings?.Invoke();
                Notify(nameof(IsGranted));
            }
        }

        public PermissionItem(string key, string label) { Key = key; Label = label; }
    }
}
